/*
 * Implements the file-panel source interface twice: once over local Windows drives with System.IO
 * calls run on thread-pool tasks, and once by forwarding each operation to an SSH terminal
 * session's remote file methods. The static Join helper builds child paths with '/' for remote
 * sources and with Path.Combine for local ones. The session source also looks up, once per
 * instance, which login its file channel runs as, and compares it with a root shell. It raises
 * property-change notifications when that login or the mismatch flag changes.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using TermitMc.Core.Ssh;
using TermitMc.Core.Storage;

namespace TermitMc.Controls;

/// <summary>
/// Общий путь join для удалённых и локальных источников.
/// </summary>
public static class FileSources
{
    /// <summary>
    /// Remote example: directory "/home/u/" and name "a.txt" give "/home/u/a.txt"; for "/" the trim
    /// leaves "", so the result is "/a.txt".
    /// </summary>
    public static string Join(IFileSource source, string directory, string name)
      => source.IsRemote
              ? directory.TrimEnd('/') + "/" + name
              : Path.Combine(directory, name);
}

/// <summary>Локальный диск Windows (C:\, D:\, …).</summary>
public sealed class LocalFileSource : IFileSource
{
  public LocalFileSource(string rootPath, string title)
{
        RootPath = rootPath;
        Title = title;
    }

    public string RootPath { get; }
    public string Title { get; }
public string Glyph => "💻";
    public string Subtitle
    {
        get {
            try
            {
         // Free and total space are shown only for a ready drive with nonzero size; any exception
         // from DriveInfo falls through to the bare root path.
         var drive = new DriveInfo(RootPath);
  if (drive.IsReady && drive.TotalSize > 0)
     return EntryVm.FormatSize(drive.AvailableFreeSpace)
       + " свободно из " + EntryVm.FormatSize(drive.TotalSize);
    }
  catch { }
  return RootPath;
        }
    }

    public bool IsRemote => false;
    public string SourceKey => FavoritesStorage.LocalKey(RootPath);
    public Brush? PersonalBrush => null;
 public bool IsAvailable => Directory.Exists(RootPath);
    public string InitialPath => RootPath;

    public static List<LocalFileSource> CreateLocalDrives()
    {
        var list = new List<LocalFileSource>();
        foreach (var d in DriveInfo.GetDrives())
        {
    // Drives that are not ready are left out of the list entirely.
    if (!d.IsReady)
          continue;
   // For "C:\" the title becomes "C:", with " (label)" appended when the volume label is not
   // blank; RootPath keeps the trailing separator.
   var letter = d.Name.TrimEnd(Path.DirectorySeparatorChar);
        var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? "" : $" ({d.VolumeLabel})";
 list.Add(new LocalFileSource(d.Name, $"{letter}{label}"));
        }
      return list;
    }

    public Task<List<FileEntry>> ListAsync(string path, CancellationToken ct = default)
        => Task.Run(() =>
   {
 var list = new List<FileEntry>();
          // IgnoreInaccessible skips unreadable entries instead of throwing. AttributesToSkip =
          // None overrides the default, which skips hidden and system entries, so those are listed
          // and flagged in perms.
          var opts = new EnumerationOptions { IgnoreInaccessible = true,
         AttributesToSkip = FileAttributes.None, RecurseSubdirectories = false };
      foreach (var info in new DirectoryInfo(path)
  .EnumerateFileSystemInfos("*", opts))
 {
      var isDir = info is DirectoryInfo;
        string perms;
     long size = 0;
 DateTime mtime;
 try
    {
       var a = info.Attributes;
 // Four characters: entry type, then the hidden, system and read-only flags; a read-only hidden
 // file gives "-h-r".
 perms = (isDir ? "d" : "-")
     + ((a & FileAttributes.Hidden) != 0 ? "h" : "-")
  + ((a & FileAttributes.System) != 0 ? "s" : "-")
 + ((a & FileAttributes.ReadOnly) != 0 ? "r" : "-");
       mtime = info.LastWriteTime;
    if (info is FileInfo fi) size = fi.Length;
      }
            catch { perms = (isDir ? "d" : "-") + "???"; mtime = default; }
     list.Add(new FileEntry(info.Name, info.FullName, isDir, size, mtime, perms));
 }
    return list;
    }, ct);

 public Task MakeDirectoryAsync(string path, CancellationToken ct = default)
    => Task.Run(() => Directory.CreateDirectory(path), ct);

    /// <summary>
    /// Cancellation is checked between items, so a cancelled delete can leave a partly removed
    /// tree.
    /// </summary>
    public Task DeleteAsync(string fullPath, bool isDirectory, CancellationToken ct = default) =>
        Task.Run(() =>
        {
    if (isDirectory)
     DeleteLocalEntry(new DirectoryInfo(fullPath), ct);
else
      {
    ct.ThrowIfCancellationRequested();
   File.Delete(fullPath);
}
        }, ct);

 /// <summary>
 /// Removes depth-first: the directory's files, then each subdirectory recursively, then the
 /// directory itself once it is empty.
 /// </summary>
 private static void DeleteLocalEntry(DirectoryInfo dir, CancellationToken ct)
    {
     ct.ThrowIfCancellationRequested();
     // A junction or folder link goes as a link: the files of its target, outside the tree, stay.
     if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
     {
        dir.Delete();
        return;
     }
        foreach (var file in dir.EnumerateFiles())
 {
  ct.ThrowIfCancellationRequested();
     file.Delete();
        }
        foreach (var sub in dir.EnumerateDirectories())
        DeleteLocalEntry(sub, ct);
 ct.ThrowIfCancellationRequested();
     dir.Delete();
    }

 /// <summary>Локальный источник: файл/папка есть при любом виде записи.</summary>
    public Task<bool> ExistsAsync(string fullPath, CancellationToken ct = default)
        => Task.Run(() => Directory.Exists(fullPath) || File.Exists(fullPath), ct);

    /// <summary>Размер и дата изменения: папка — (0, её DateTime).</summary>
    public Task<(long size, DateTime modified)?> GetInfoAsync(
      string fullPath, CancellationToken ct = default) =>
  Task.Run(((long size, DateTime modified)? () =>
        {
    // Directories are tested first and report size 0; null means neither a directory nor a file
    // exists at the path.
    if (Directory.Exists(fullPath))
        {
    var d = new DirectoryInfo(fullPath);
    return (0, d.LastWriteTime);
    }
      if (File.Exists(fullPath))
{
    var f = new FileInfo(fullPath);
    return (f.Length, f.LastWriteTime);
 }
            return null;
        }), ct);

    public Task RenameAsync(string fromPath, string toPath, CancellationToken ct = default) =>
        Task.Run(() =>
   {
    // A missing source falls to File.Move, which throws for a path that does not exist.
    if (Directory.Exists(fromPath))
  Directory.Move(fromPath, toPath);
    else
   File.Move(fromPath, toPath);
        }, ct);
}

/// <summary>Корень панелей = папка удалённой SFTP-сессии.</summary>
public sealed class SessionFileSource : IFileSource, INotifyPropertyChanged
{
    public SessionFileSource(SshTerminalSession session, string title,
Guid? profileId = null)
    {
        Session = session;
        Title = title;
  // The favorites key is built from the optional profile id and the user@host string of the
  // session.
  SourceKey = FavoritesStorage.RemoteKey(profileId, session.UserName + "@" + session.Host);
        PersonalBrush = ProfileItem.BuildPersonalBrush(session.UserName, session.Host);
    }

    public SshTerminalSession Session { get; }
    public string Title { get; }
    public string Glyph => "🔵";
    public string Subtitle => Session.UserName + "@" + Session.Host;
 public bool IsRemote => true;
    public string SourceKey { get; }
    public Brush? PersonalBrush { get; }
    /// <summary>
    /// Availability follows the session's live connection state rather than a cached value.
    /// </summary>
    public bool IsAvailable => Session.IsConnected;

    // UI шелла может быть под root (OSC 7 отдаёт /root), а SFTP-канал — всегда от
    // логина профиля.
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// True only when the session is connected, its shell is running as root and the file-channel
    /// login is not root; only EnsureFileUserAsync sets it.
    /// </summary>
    private bool _fileUserMismatched;
    public string FileUser
    {
        get {
            // Stays empty until EnsureFileUserAsync has completed at least once.
            return _fileUser;
        }
    }

    public bool IsFileUserMismatched => _fileUserMismatched;

    public string FileUserTooltip
    {
        get {
            if (!_fileUserMismatched)
      return "Файловые операции выполняет " + FileUser + ".\n\n" +
          "SFTP и SCP — отдельные SSH-каналы от логина профиля, поэтому всегда " +
          "работают от этого пользователя, независимо от sudo в терминале.\n\n" +
          "Путь в адресной строке берётся из шелла (OSC 7) — он совпадает.";
      return "Терминал работает от root (sudo -i), а файловые операции — нет.\n\n" +
          "Файлы выполняет " + FileUser + ": SFTP и SCP поднимаются как отдельные " +
          "SSH-каналы от логина профиля, sudo на них не действует.\n\n" +
          "Это касается всего, что ходит по файлам:\n" +
          "  • панели файлового менеджера;\n" +
          "  • перетаскивание файлов в терминал и ПКМ «Загрузить в текущую папку»;\n" +
          "  • «Скачать файл…» из терминала;\n" +
          "  • копирование и перенос между серверами.\n\n" +
          "Права на создание, удаление и chmod — тоже права " + FileUser + ", а не root.\n\n" +
          "Путь в адресной строке берётся из шелла (OSC 7), то есть из root. Если у root " +
          "домашний каталог вроде /root, а у " + FileUser + " нет на него прав — панель " +
          "отдаст «Permission denied»: укажите вручную каталог, доступный " + FileUser +
          ", например /home/" + FileUser + ".";
        }
    }

    /// <summary>Логин SFTP-канала: отличие от пользователя терминала — gotcha "sudo -i".</summary>
    private Task<string>? _fileUserTask;
 private string _fileUser = "";
    private readonly object _fileUserLock = new();

    /// <summary>Получить логин SFTP-канала.
    /// Повторные вызовы ждут тот же Task.</summary>
  public async Task EnsureFileUserAsync()
    {
        Task<string> task;
        // The lock makes concurrent callers share a single GetFileChannelUserAsync task. That task
        // is cached for the instance's lifetime, so a failed lookup is not repeated, while the
        // mismatch is still recomputed from the current shell state on every call.
        lock (_fileUserLock)
        {
            _fileUserTask ??= Session.GetFileChannelUserAsync();
        task = _fileUserTask;
        }

   string user;
        // An exception or a blank result falls back to the session's UserName.
        try { user = await task.ConfigureAwait(false); }
      catch { user = ""; }

 if (string.IsNullOrWhiteSpace(user))
         user = Session.UserName;

        // Example: a shell after "sudo -i" with file user "deploy" gives a mismatch; file user
        // "ROOT" gives none, because the comparison ignores case.
        var mismatch = Session.IsConnected && Session.IsRootShellActive &&
    !user.Equals("root", StringComparison.OrdinalIgnoreCase);

        // Notifications fire only on an actual change. All three are raised together because the
        // tooltip text depends on both the user and the flag.
        if (user == _fileUser && mismatch == _fileUserMismatched) return;
     _fileUser = user;
        _fileUserMismatched = mismatch;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileUser)));
     PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFileUserMismatched)));
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileUserTooltip)));
 }

    public string InitialPath
    {
        get {
            // UI шелла (cd, su, exit) — источник истины для текущей папки.
    if (!string.IsNullOrEmpty(Session.CurrentDirectory))
        return Session.CurrentDirectory;
            // Falls back to "/" until the shell has reported a current directory.
            return "/";
        }
    }

    public Task<List<FileEntry>> ListAsync(string path, CancellationToken ct = default)
        => Session.ListDirectoryAsync(path, ct);

    public Task MakeDirectoryAsync(string path, CancellationToken ct = default)
        => Session.MakeDirectoryAsync(path, ct);

    /// <summary>
    /// Both files and directories go to the session as a recursive delete.
    /// </summary>
    public Task DeleteAsync(string fullPath, bool isDirectory, CancellationToken ct = default)
        => Session.DeleteEntryAsync(fullPath, recursive: true, ct);

    /// <summary>Удалённый источник: проверка существования пути.</summary>
    public Task<bool> ExistsAsync(string fullPath, CancellationToken ct = default)
        => Session.RemoteExistsAsync(fullPath, ct);

    /// <summary>Размер и дата изменения удалённого пути.</summary>
    public Task<(long size, DateTime modified)?> GetInfoAsync(
        string fullPath, CancellationToken ct = default)
        => Map(Session.GetRemoteInfoAsync(fullPath, ct));

    public Task RenameAsync(string fromPath, string toPath, CancellationToken ct = default)
        => Session.RenameRemoteAsync(fromPath, toPath, ct);

    /// <summary>
    /// Projects the session's FileEntry onto the (Size, Modified) tuple; a null entry stays null.
    /// </summary>
    private static async Task<(long size, DateTime modified)?> Map(
        Task<FileEntry?> info)
    {
        var fe = await info.ConfigureAwait(false);
        return fe == null ? null : (fe.Size, fe.Modified);
    }
}
