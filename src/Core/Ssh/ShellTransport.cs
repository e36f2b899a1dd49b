using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;
using Renci.SshNet;

namespace TermitMc.Core.Ssh;

/// <summary>
/// SSH-фоллбэк на чистых shell-ах: SshClient.CreateCommand для
/// shell-вызовов (ls/mkdir/rm/mv/cat). Срабатывает, когда
/// sftp-subsystem не активна (нулл после PERMISSION_DENIED, IP-фильтр,
/// sshd без sftp-сервера и т.п.).
/// </summary>
internal sealed partial class ShellTransport : IRemoteTransport
{
    private readonly SshClient _client;
    public ShellTransport(SshClient client) { _client = client; }

    public Task<List<FileEntry>> ListDirectoryAsync(string remotePath, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // Every path passes through QuotePath, so spaces and shell metacharacters reach ls as
            // a single argument.
            var quoted = QuotePath(remotePath);
            var list = new List<FileEntry>();
            // Парсим обязательные поля вывода ls и берём всё остальное как имя.
            var output = Exec($"ls -la {quoted}", ct);
            // An empty output means an empty or unreadable listing; errors with stderr have
            // already thrown inside Exec.
            if (string.IsNullOrWhiteSpace(output)) return list;

            foreach (var raw in output.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Skips ls's "total N" block-count header, which is not an entry.
                if (line.StartsWith("total ")) continue;

                var m = LsLineRegex().Match(line);
                // Lines with fewer than the eight fields are skipped; for device files the size
                // field is "major, minor", and the regex may still match with shifted fields.
                if (!m.Success) continue;

                var perms = m.Groups[1].Value;
                // size — если не парсится, ставим 0.
                var sizeStr = m.Groups[2].Value;
                var name = m.Groups[3].Value;

                if (name is "." or "..") continue;

                // "name -> target" для symlinks: отрезаем совсем.
                if (name.Contains(" -> ")) name = name[..name.IndexOf(" -> ", StringComparison.Ordinal)];

                var isDir = perms.Length > 0 && perms[0] == 'd';
                long.TryParse(sizeStr, NumberStyles.None, CultureInfo.InvariantCulture, out var size);
                // Directory sizes from ls are block sizes, not content sizes, so they are forced
                // to 0 to match the SFTP transport.
                if (isDir) size = 0;

                var dir = remotePath.TrimEnd('/');
                // Trimming the trailing slash means the root "/" becomes an empty string, which
                // avoids paths like "//etc".
                var full = dir.Length == 0 ? "/" + name : dir + "/" + name;

                // ls text output gives no reliable timestamp, so Modified is always
                // DateTime.MinValue.
                list.Add(new FileEntry(name, full, isDir, size, DateTime.MinValue, perms));
            }
            return list;
        }, ct);

    public Task MakeDirectoryAsync(string remotePath, CancellationToken ct = default) =>
        Task.Run(() => Exec($"mkdir -p -- {QuotePath(remotePath)}", ct), ct);

    public Task DeleteAsync(string remotePath, bool recursive, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var quoted = QuotePath(remotePath);
            // -f is passed even without recursion, so a missing path succeeds silently. Without
            // recursion a folder (not a link to one) goes to rmdir, which removes it only when
            // empty, as the SFTP transport does; rm without -r refuses any folder.
            var flag = recursive ? "-rf" : "-f";
            Exec(recursive ? $"rm {flag} -- {quoted}"
                : $"if [ -d {quoted} ] && [ ! -L {quoted} ]; then rmdir -- {quoted}; else rm {flag} -- {quoted}; fi", ct);
        }, ct);

    public Task RenameAsync(string fromPath, string toPath, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var qf = QuotePath(fromPath);
            var qt = QuotePath(toPath);
            Exec($"mv -- {qf} {qt}", ct);
        }, ct);

    public Task<bool> ExistsAsync(string remotePath, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            try
            {
                var q = QuotePath(remotePath);
                // Returns Y or N with exit code 0 either way, so Exec never throws merely because
                // the path is missing.
                var r = Exec($"[ -e {q} ] && echo Y || echo N", ct);
                return r.Trim() == "Y";
            }
            catch { return false; }
        }, ct);

    public Task<FileEntry?> GetInfoAsync(string remotePath, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            try
            {
                var q = QuotePath(remotePath);
                var r = Exec($"ls -ld {q}", ct);
                if (string.IsNullOrWhiteSpace(r)) return null;
                // Trim drops the trailing newline, because the regex's "$" must match at the end
                // of the name.
                var m = LsLineRegex().Match(r.Trim());
                if (!m.Success) return null;
                var perms = m.Groups[1].Value;
                var sizeStr = m.Groups[2].Value;
                var name = m.Groups[3].Value;
                if (name.Contains(" -> ")) name = name[..name.IndexOf(" -> ", StringComparison.Ordinal)];
                // ls -ld prints the path as given; the entry's name is its last segment, as in
                // the SFTP transport.
                name = name.TrimEnd('/');
                name = name[(name.LastIndexOf('/') + 1)..];
                var isDir = perms.Length > 0 && perms[0] == 'd';
                long.TryParse(sizeStr, NumberStyles.None, CultureInfo.InvariantCulture, out var size);
                if (isDir) size = 0;
                // Keeps the caller's remotePath as the full path.
                return new FileEntry(name, remotePath, isDir, size, DateTime.MinValue, perms);
            }
            catch { return null; }
        }, ct);

    public Task DownloadFileAsync(string remotePath, string localPath, CancellationToken ct = default,
        Action<long, long>? progress = null) =>
        Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var quoted = QuotePath(remotePath);
            // Создаём файл ДО этого — любой Exception затем только обрывает
            // запись (0-байтный файл останется, а не пропадёт).
            File.Create(localPath).Dispose();
            using var cmd = _client.CreateCommand($"cat {quoted}");
            // Five minutes for the whole file, compared with 30 seconds in Exec, because the
            // entire content arrives in one call.
            cmd.CommandTimeout = TimeSpan.FromMinutes(5);
            // Output is copied to the file as bytes, so binary files and non-UTF-8 text arrive
            // byte for byte.
            var ar = cmd.BeginExecute();
            long length;
            using (var local = File.Create(localPath))
            {
                cmd.OutputStream.CopyTo(local);
                length = local.Length;
            }
            cmd.EndExecute(ar);
            if (cmd.ExitStatus != 0)
            {
                var err = cmd.Error?.TrimEnd() ?? "";
                throw new InvalidOperationException(string.IsNullOrEmpty(err) ? $"cat: код выхода {cmd.ExitStatus}" : err);
            }
            // Only one progress call, after the whole transfer, because nothing is known while cat
            // is running.
            progress?.Invoke(length, length);
        }, ct);

    /// <summary>
    /// cat-shell stdout-ом — опосредованный API без Seek. Обёртка
    /// CommandOutputStream выполняет EndExecute + Dispose при освобождении.
    /// </summary>
    public Stream OpenRead(string remotePath)
    {
        var cmd = _client.CreateCommand($"cat {QuotePath(remotePath)}");
        // One hour, because the stream can stay open during a long read.
        cmd.CommandTimeout = TimeSpan.FromHours(1);
        var ar = cmd.BeginExecute();
        // The stream's constructor reads all of stdout into memory before returning.
        return new CommandOutputStream(cmd, ar);
    }

    /// <summary>
    /// cat &gt; path через stdin-pipe команды.
    /// </summary>
    public Stream OpenWrite(string remotePath)
    {
        var cmd = _client.CreateCommand($"cat > {QuotePath(remotePath)}");
        cmd.CommandTimeout = TimeSpan.FromHours(1);
        var ar = cmd.BeginExecute();
        // Bytes written into this stream become cat's stdin; the remote file is complete only once
        // the stream is closed.
        var inStream = cmd.CreateInputStream();
        return new CommandInputStream(cmd, ar, inStream);
    }

    // ---------------------------------------------------------------
    // helpers

    private string Exec(string commandLine, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var cmd = _client.CreateCommand(commandLine);
        // Thirty seconds suits short commands like ls, mkdir, rm and mv; it is not meant for file
        // transfers.
        cmd.CommandTimeout = TimeSpan.FromSeconds(30);
        var output = cmd.Execute();
        // A non-zero exit with empty stderr is not treated as an error, and the output is returned
        // as is.
        if (cmd.ExitStatus != 0 && !string.IsNullOrWhiteSpace(cmd.Error))
        {
            // Некоторые "soft" ошибки (rm без -f → "No such file") — давим, пусть делает вызывающий.
            var err = cmd.Error.TrimEnd();
            // Only "No such file" coming from an rm command is swallowed; the same text from any
            // other command still throws.
            if (!err.Contains("No such file") || !commandLine.Contains("rm "))
                throw new InvalidOperationException(err);
        }
        return output ?? "";
    }

    private static string QuotePath(string path)
    {
        // ' в POSIX-пути — 'quote dance': 'a'\''b' (a' stays one token).
        return "'" + path.Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Формат GNU-ls: <c>-rw------- 1 user grp   1234 Jun 20 15:36 file name</c>.
    /// Даём 8 обязательных полей + остаток как имя.
    /// </summary>
    [GeneratedRegex(@"^(\S+)\s+\d+\s+\S+\s+\S+\s+(\d+)\s+\S+\s+\S+\s+\S+\s+(.+)$")]
    private static partial Regex LsLineRegex();
}

/// <summary>
/// Буферизует весь stdout команды в памяти; при освобождении завершает
/// команду (EndExecute) и освобождает её.
/// </summary>
internal sealed class CommandOutputStream : MemoryStream
{
    private readonly SshCommand _cmd;
    private readonly IAsyncResult _asyncResult;
    private bool _finished;

    public CommandOutputStream(SshCommand cmd, IAsyncResult asyncResult)
    {
        _cmd = cmd;
        _asyncResult = asyncResult;
        // Reads until EOF, so construction blocks until the remote command finishes writing.
        CopyFrom(cmd.OutputStream);
    }

    private void CopyFrom(Stream source)
    {
        var tmp = new byte[256 * 1024];
        int n;
        while ((n = source.Read(tmp, 0, tmp.Length)) > 0)
            Write(tmp, 0, n);
        // Rewinds so the caller reads from the first byte.
        Position = 0;
    }

    protected override void Dispose(bool disposing)
    {
        // The _finished flag makes repeated Dispose calls safe, so EndExecute runs only once.
        if (disposing && !_finished)
        {
            _finished = true;
            // Errors from EndExecute, such as a non-zero exit or a timeout, are swallowed, because
            // the data has already been buffered.
            try { _cmd.EndExecute(_asyncResult); } catch { }
            _cmd.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Пишет байты в stdin команды (cat &gt; path); при освобождении закрывает
/// stdin (EOF), завершает команду (EndExecute) и освобождает её.
/// </summary>
internal sealed class CommandInputStream : Stream
{
    private readonly SshCommand _cmd;
    private readonly IAsyncResult _asyncResult;
    private readonly Stream _input;
    private bool _finished;

    public CommandInputStream(SshCommand cmd, IAsyncResult asyncResult, Stream input)
    {
        _cmd = cmd;
        _asyncResult = asyncResult;
        _input = input;
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !_finished;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override void Write(byte[] buffer, int offset, int count) => _input.Write(buffer, offset, count);
    public override void Flush() => _input.Flush();
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // As in CommandOutputStream, the command is ended only once; closing stdin first is what
        // lets cat finish writing the file.
        if (disposing && !_finished)
        {
            _finished = true;
            try { _input.Dispose(); } catch { }
            try { _cmd.EndExecute(_asyncResult); } catch { }
            _cmd.Dispose();
        }
        base.Dispose(disposing);
    }
}
