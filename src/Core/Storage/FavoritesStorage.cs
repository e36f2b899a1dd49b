using TermitMc.Core.Models;

namespace TermitMc.Core.Storage;

/// <summary>
/// Избранные папки файлового менеджера (favorites.json), по ключу источника панели.
/// Каждое изменение сразу пишется на диск.
/// </summary>
public sealed class FavoritesStorage
{
    private readonly string _filePath;
    private readonly List<FavoritePath> _items;

    public FavoritesStorage(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(StoragePathResolver.ResolveStartupPath(), "favorites.json");
        _items = JsonFile.Load(_filePath, () => new List<FavoritePath>());
    }

    public static string LocalKey(string rootPath) => "local:" + rootPath;

    /// <summary>Профиль, если он известен, иначе user@host.</summary>
    public static string RemoteKey(Guid? profileId, string userAtHost) =>
        profileId is { } id ? "profile:" + id : "ssh:" + userAtHost;

    public List<FavoritePath> ForSource(string key) =>
        _items.Where(f => f.SourceKey == key).OrderBy(f => f.AddedUtc).Select(f => f.Clone()).ToList();

    public bool Contains(string key, string path) =>
        _items.Any(f => f.SourceKey == key && f.Path == path);

    /// <summary>Добавляет путь или убирает его, если он уже в избранном; true — путь теперь в избранном.</summary>
    public bool Toggle(string key, string path)
    {
        if (Contains(key, path))
        {
            Remove(key, path);
            return false;
        }
        _items.Add(new FavoritePath { SourceKey = key, Path = path, AddedUtc = DateTime.UtcNow });
        JsonFile.Save(_filePath, _items);
        return true;
    }

    public void Remove(string key, string path)
    {
        if (_items.RemoveAll(f => f.SourceKey == key && f.Path == path) > 0)
            JsonFile.Save(_filePath, _items);
    }
}
