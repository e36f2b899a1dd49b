using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using TermitMc.Core.Ssh;

namespace TermitMc.Controls;

/// <summary>
/// One side of the dual file manager: either this PC or a remote SSH/SFTP host.
/// Implementations: <see cref="LocalFileSource"/> (System.IO) and
/// <see cref="SessionFileSource"/> (an <see cref="IRemoteTransport"/>).
/// </summary>
public interface IFileSource
{
    /// <summary>Display name shown in THIS PC's tree node / the breadcrumb prefix.</summary>
    string Title { get; }

    /// <summary>Segoe MDL2 glyph for the source's icon.</summary>
    string Glyph { get; }

    /// <summary>Secondary line under the title (drive type, "user@host", ...).</summary>
    string Subtitle { get; }

    /// <summary>True for a session-backed (SFTP) source, false for THIS PC.</summary>
    bool IsRemote { get; }

    /// <summary>Stable key for the Personal-color registry ("C:", SFTP session GUID, ...).</summary>
    string SourceKey { get; }

    /// <summary>Tint for the Personal-color registry; null = no color.</summary>
    Brush? PersonalBrush { get; }

    /// <summary>Where to start browsing this source (drive root / remote home).</summary>
    string InitialPath { get; }

    /// <summary>False when the source can't be listed right now (closed session).</summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Remote sources reach an IRemoteTransport, local ones System.IO, so paths follow each side's
    /// own syntax.
    /// </summary>
    Task<List<FileEntry>> ListAsync(string path, CancellationToken ct = default);
    Task MakeDirectoryAsync(string path, CancellationToken ct = default);
    /// <summary>
    /// The caller says whether the target is a directory, so a source need not look it up again
    /// before deleting.
    /// </summary>
    Task DeleteAsync(string fullPath, bool isDirectory, CancellationToken ct = default);
    /// <summary>
    /// Takes a full path, unlike ListAsync, which takes a directory path.
    /// </summary>
    Task<bool> ExistsAsync(string fullPath, CancellationToken ct = default);
    /// <summary>(size bytes, last-write UTC) of a file, or null when unavailable.</summary>
    Task<(long size, DateTime modified)?> GetInfoAsync(string fullPath, CancellationToken ct = default);
    /// <summary>
    /// Both paths belong to this same source; moving across sides is a transfer, not a rename.
    /// </summary>
    Task RenameAsync(string fromPath, string toPath, CancellationToken ct = default);
}
