/*
 * A favorite path tied to a source key; Clone copies all three fields, and ToString shows only the
 * path.
 */
namespace TermitMc.Core.Models;

/// <summary>
/// Избранный путь файлового менеджера.
/// </summary>
public sealed class FavoritePath
{
    public string SourceKey { get; set; } = "";

    public string Path { get; set; } = "";

    public DateTime AddedUtc { get; set; }

    public FavoritePath Clone() => new()
    {
        SourceKey = SourceKey,
        Path = Path,
        AddedUtc = AddedUtc
    };

    public override string ToString() => Path;
}
