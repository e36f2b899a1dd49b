using TermitMc.Core.Models;

namespace TermitMc.Core.Storage;

public sealed class SnippetStorage
{
    private readonly string _filePath;

    public SnippetStorage(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(StoragePathResolver.ResolveStartupPath(), "snippets.json");
    }

    public List<SshSnippet> Load() => JsonFile.Load(_filePath, () => new List<SshSnippet>());

    public void Save(List<SshSnippet> snippets) => JsonFile.Save(_filePath, snippets);
}
