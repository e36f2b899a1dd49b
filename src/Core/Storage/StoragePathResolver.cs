namespace TermitMc.Core.Storage;

/// <summary>
/// Где лежат settings.json, profiles.json, snippets.json и favorites.json: в папке профиля
/// пользователя или рядом с программой (настройка StoreSettingsInAppFolder).
/// </summary>
public static class StoragePathResolver
{
    public static string UserProfileFolderPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TermitMc");

    public static string AppFolderPath => AppContext.BaseDirectory;

    /// <summary>
    /// Папка, которую программа читает при старте: папка программы, если её settings.json
    /// велит хранить всё там, иначе папка профиля.
    /// </summary>
    public static string ResolveStartupPath()
    {
        var appSettings = Path.Combine(AppFolderPath, "settings.json");
        if (File.Exists(appSettings) && new SettingsStorage(appSettings).Load().StoreSettingsInAppFolder)
            return AppFolderPath;
        return UserProfileFolderPath;
    }

    public static string GetStorageDir(bool inAppFolder) =>
        inAppFolder ? AppFolderPath : UserProfileFolderPath;

    /// <summary>
    /// Переносит файл; если перенести не удалось, файл остаётся на старом месте
    /// (вызывающий проверяет это сам).
    /// </summary>
    public static void MigrateFile(string from, string to)
    {
        try
        {
            if (!File.Exists(from) || string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(to))!);
            File.Copy(from, to, overwrite: true);
            File.Delete(from);
        }
        catch
        {
        }
    }
}
