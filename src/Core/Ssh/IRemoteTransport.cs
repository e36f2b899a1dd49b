/*
 * Declares the file operations a remote host provides: listing a directory, creating, deleting and
 * renaming entries, checking existence, reading one entry's details, downloading a file to a local
 * path, and opening streams that read or write a remote file.
 */
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using System;

namespace TermitMc.Core.Ssh;

public interface IRemoteTransport
{
    Task<List<FileEntry>> ListDirectoryAsync(string remotePath, CancellationToken ct = default);
    Task MakeDirectoryAsync(string remotePath, CancellationToken ct = default);
    Task DeleteAsync(string remotePath, bool recursive, CancellationToken ct = default);
    Task RenameAsync(string fromPath, string toPath, CancellationToken ct = default);
    Task<bool> ExistsAsync(string remotePath, CancellationToken ct = default);
    Task<FileEntry> GetInfoAsync(string remotePath, CancellationToken ct = default);
    /// <summary>
    /// The optional progress callback takes two long values; when it is null, no progress is
    /// reported.
    /// </summary>
    Task DownloadFileAsync(string remotePath, string localPath, CancellationToken ct = default, Action<long, long>? progress = null);
    Stream OpenRead(string remotePath);
    Stream OpenWrite(string remotePath);
}
