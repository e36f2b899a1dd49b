using TermitMc.Core.Models;

namespace TermitMc.Core.Storage;

public sealed class SettingsStorage
{
    private readonly string _filePath;

    public SettingsStorage(string filePath)
    {
        _filePath = filePath;
    }

    public AppSettings Load() => JsonFile.Load(_filePath, () => new AppSettings());

    public void Save(AppSettings settings) => JsonFile.Save(_filePath, settings);
}
