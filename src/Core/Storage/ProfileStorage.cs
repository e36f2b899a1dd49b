using TermitMc.Core.Models;
using TermitMc.Core.Security;

namespace TermitMc.Core.Storage;

/// <summary>
/// Профили в profiles.json; пароль и пассфраза лежат на диске только зашифрованными.
/// </summary>
public sealed class ProfileStorage
{
    private readonly IPasswordProtector _protector;
    private readonly string _filePath;

    public ProfileStorage(IPasswordProtector protector, string? filePath = null)
    {
        _protector = protector;
        _filePath = filePath ?? Path.Combine(StoragePathResolver.ResolveStartupPath(), "profiles.json");
    }

    public List<SshProfile> Load()
    {
        var profiles = JsonFile.Load(_filePath, () => new List<SshProfile>());
        foreach (var profile in profiles)
        {
            // What this computer cannot decrypt stays empty; the profile dialog then asks for it.
            profile.Password = TryUnprotect(profile.EncryptedPassword) ?? "";
            profile.KeyPassphrase = TryUnprotect(profile.EncryptedKeyPassphrase) ?? "";
        }
        return profiles;
    }

    public void Save(List<SshProfile> profiles)
    {
        foreach (var profile in profiles)
        {
            profile.EncryptedPassword = Seal(profile.Password, profile.EncryptedPassword);
            profile.EncryptedKeyPassphrase = Seal(profile.KeyPassphrase, profile.EncryptedKeyPassphrase);
        }
        JsonFile.Save(_filePath, profiles);
    }

    /// <summary>
    /// A secret that this computer could not decrypt is kept as it was until a new one is typed.
    /// </summary>
    private string Seal(string plain, string sealedNow)
    {
        if (!string.IsNullOrEmpty(plain))
            return _protector.Protect(plain);
        return TryUnprotect(sealedNow) is null ? sealedNow : "";
    }

    private string? TryUnprotect(string cipherText)
    {
        try
        {
            return _protector.Unprotect(cipherText);
        }
        catch
        {
            return null;
        }
    }
}
