using TermitMc.Core.Models;
using TermitMc.Core.Security;

namespace TermitMc.Core.Storage;

/// <summary>
/// Профили для экспорта в файл и обратно: секреты шифруются выбранным способом.
/// </summary>
public static class ProfileTransfer
{
    /// <summary>Копии профилей с секретами, зашифрованными способом method (None — без секретов).</summary>
    public static List<SshProfile> PrepareForExport(List<SshProfile> profiles, PasswordEncryptionMethod method)
    {
        IPasswordProtector? protector = method switch
        {
            PasswordEncryptionMethod.Aes => new AppAesProtector(),
            PasswordEncryptionMethod.Dpapi => new DpapiPasswordProtector(),
            PasswordEncryptionMethod.Plain => new PlainPasswordProtector(),
            _ => null,
        };
        return profiles.Select(p =>
        {
            var copy = Copy(p);
            copy.Password = p.Password;
            copy.KeyPassphrase = p.KeyPassphrase;
            copy.EncryptedPassword = protector is null ? "" : protector.Protect(p.Password);
            copy.EncryptedKeyPassphrase = protector is null ? "" : protector.Protect(p.KeyPassphrase);
            return copy;
        }).ToList();
    }

    /// <summary>Расшифровывает секреты импортированного профиля; что не расшифровалось — пусто.</summary>
    public static void DecryptForImport(SshProfile profile, IPasswordProtector protector)
    {
        profile.Password = TryUnprotect(protector, profile.EncryptedPassword);
        profile.KeyPassphrase = TryUnprotect(protector, profile.EncryptedKeyPassphrase);
        // The file's ciphertext is of no use here; ProfileStorage.Save seals the secrets anew.
        profile.EncryptedPassword = "";
        profile.EncryptedKeyPassphrase = "";
    }

    /// <summary>Переносит поля импортированного профиля в существующий; пустые секреты не затирают сохранённые.</summary>
    public static void MergeInto(SshProfile existing, SshProfile incoming)
    {
        existing.Name = incoming.Name;
        existing.Host = incoming.Host;
        existing.Port = incoming.Port;
        existing.UserName = incoming.UserName;
        existing.AuthMode = incoming.AuthMode;
        existing.KeyPath = incoming.KeyPath;
        existing.TransportMode = incoming.TransportMode;
        existing.RunAsRoot = incoming.RunAsRoot;
        existing.HostHistory = incoming.HostHistory;
        if (!string.IsNullOrEmpty(incoming.Password))
            existing.Password = incoming.Password;
        if (!string.IsNullOrEmpty(incoming.KeyPassphrase))
            existing.KeyPassphrase = incoming.KeyPassphrase;
    }

    private static SshProfile Copy(SshProfile p) => new()
    {
        Id = p.Id,
        Name = p.Name,
        Host = p.Host,
        Port = p.Port,
        UserName = p.UserName,
        AuthMode = p.AuthMode,
        KeyPath = p.KeyPath,
        TransportMode = p.TransportMode,
        RunAsRoot = p.RunAsRoot,
        HostHistory = p.HostHistory?.ToList(),
    };

    private static string TryUnprotect(IPasswordProtector protector, string cipherText)
    {
        try
        {
            return protector.Unprotect(cipherText);
        }
        catch
        {
            return "";
        }
    }
}
