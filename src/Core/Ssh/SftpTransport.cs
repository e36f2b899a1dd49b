/*
 * Runs remote file operations through an SFTP client that is passed in already built; this class
 * never connects or disposes it. Each blocking SftpClient call is wrapped in Task.Run so callers
 * can await it. Listing turns each remote entry into a FileEntry, skipping "." and "..", with the
 * permission string from FormatSftpAttrs. Deletion walks the tree depth-first through
 * DeleteRecursive, and downloads copy in 256 KiB chunks while reporting progress. OpenRead and
 * OpenWrite hand back raw SFTP streams that the caller must dispose.
 */
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace TermitMc.Core.Ssh;

/// <summary>
/// Primary-транспорт поверх SshNet.SftpClient.
/// </summary>
internal sealed class SftpTransport : IRemoteTransport
{
    private readonly SftpClient _sftp;
    public SftpTransport(SftpClient sftp) { _sftp = sftp; }

    public Task<List<FileEntry>> ListDirectoryAsync(string remotePath, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var list = new List<FileEntry>();
            foreach (var f in _sftp.ListDirectory(remotePath))
            {
                if (f.Name is "." or "..") continue;
                list.Add(new FileEntry(f.Name, f.FullName, f.IsDirectory,
                    f.Length, f.LastWriteTime, FormatSftpAttrs(f)));
            }
            return list;
        }, ct);

    public Task MakeDirectoryAsync(string remotePath, CancellationToken ct = default) =>
        Task.Run(() => _sftp.CreateDirectory(remotePath), ct);

    public Task DeleteAsync(string remotePath, bool recursive, CancellationToken ct = default) =>
        Task.Run(() => DeleteRecursive(_sftp, remotePath, recursive, ct), ct);

    public Task RenameAsync(string fromPath, string toPath, CancellationToken ct = default) =>
        Task.Run(() => _sftp.RenameFile(fromPath, toPath), ct);

    public Task<bool> ExistsAsync(string remotePath, CancellationToken ct = default) =>
        Task.Run(() => { try { _sftp.GetAttributes(remotePath); return true; } catch { return false; } }, ct);

    public Task<FileEntry?> GetInfoAsync(string remotePath, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            try
            {
                var a = _sftp.GetAttributes(remotePath);
                // The name is the last non-empty segment, so "/a/b/" gives "b"; for "/" the array
                // is empty, the index throws and the catch returns null.
                var seg = remotePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                var name = seg[^1];
                // The permission string here is only a "-" placeholder, unlike listing entries.
                return new FileEntry(name, remotePath, a.IsDirectory, a.Size, a.LastWriteTime, "-");
            }
            catch { return null; }
        }, ct);

    public Task DownloadFileAsync(string remotePath, string localPath, CancellationToken ct = default,
        Action<long, long>? progress = null) =>
        Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // The total is read once before copying, so progress is measured against the size at
            // the start.
            var total = _sftp.GetAttributes(remotePath).Size;
            // The local file exists, empty, even if opening the remote file then fails.
            File.Create(localPath).Dispose();
            using var remote = _sftp.OpenRead(remotePath);
            using var local = File.Create(localPath);
            var buf = new byte[256 * 1024];
            int n;
            long done = 0;
            while ((n = remote.Read(buf, 0, buf.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                local.Write(buf, 0, n);
                done += n;
                // For a 600 KiB file this reports 256, 512 and then 600 KiB (in bytes) against the
                // same total.
                progress?.Invoke(done, total);
            }
        }, ct);

    public Stream OpenRead(string remotePath) => _sftp.OpenRead(remotePath);
    /// <summary>
    /// Create makes the remote file or truncates an existing one.
    /// </summary>
    public Stream OpenWrite(string remotePath) => _sftp.Create(remotePath);

    // ---------------------------------------------------------------
    // Helpers

    /// <summary>
    /// Рекурсивно удаляет path; если не recursive и dir не пуст — бросает
    /// InvalidOperationException.
    /// </summary>
    private static void DeleteRecursive(SftpClient sftp, string path, bool recursive, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var attrs = sftp.Get(path);
        // A symbolic link is removed as itself and is never descended into.
        if (!attrs.IsDirectory || attrs.IsSymbolicLink)
        {
            attrs.Delete();
            return;
        }

        if (!recursive)
        {
            // An empty folder passes this check, the loop below does nothing, and the folder is
            // removed.
            var anyChild = sftp.ListDirectory(path).Any(f => f.Name is not ("." or ".."));
            if (anyChild) throw new InvalidOperationException("Папка не пуста.");
        }
        foreach (var child in sftp.ListDirectory(path))
        {
            if (child.Name is "." or "..") continue;
            // Once a folder's deletion is allowed, everything below it is deleted without the
            // emptiness check.
            DeleteRecursive(sftp, child.FullName, recursive: true, ct: ct);
        }

        // Checked again because removing the children can take long; children already deleted stay
        // deleted.
        ct.ThrowIfCancellationRequested();
        sftp.DeleteDirectory(path);
    }

    internal static string FormatSftpAttrs(ISftpFile file)
    {
        var a = file.Attributes;
        Span<char> buf = stackalloc char[9];
        bool[] bits = [
            a.OwnerCanRead, a.OwnerCanWrite, a.OwnerCanExecute,
            a.GroupCanRead, a.GroupCanWrite, a.GroupCanExecute,
            a.OthersCanRead, a.OthersCanWrite, a.OthersCanExecute];
        for (var i = 0; i < 9; i++)
            buf[i] = bits[i] ? "rwx"[i % 3] : '-';
        var type = a.IsSymbolicLink ? "l" : a.IsDirectory ? "d" : "-";
        return type + new string(buf);
    }
}
