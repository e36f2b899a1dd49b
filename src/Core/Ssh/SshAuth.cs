/*
 * Turns the panel's login settings into an SSH.NET ConnectionInfo. The mode chooses the methods:
 * "key" adds a private-key method, "password" adds a password method, and "key-password" adds
 * both, with the key first. Any problem with the settings or the key file is raised as an
 * InvalidOperationException whose message can be shown to the user.
 */
#nullable enable
using System.IO;
using Renci.SshNet;

namespace TermitMc.Core.Ssh;

/// <summary>
/// Единое построение ConnectionInfo для панели файлов: режим входа
/// (password / key / key-password) + опциональный ключ для нескольких
/// AUTH-методов под одним юзером (SSH умеет перебирать все).
/// </summary>
public static class SshAuth
{
    public static ConnectionInfo BuildConnectionInfo(
        string host, int port, string userName,
        string authMode, string? password, string? keyPath, string? keyPassphrase) =>
        new(host, port, userName, BuildMethods(authMode, userName, password, keyPath, keyPassphrase));

    private static AuthenticationMethod[] BuildMethods(
        string? authMode, string userName,
        string? password, string? keyPath, string? keyPassphrase)
    {
        var methods = new List<AuthenticationMethod>();

        // An empty mode means password; an unknown mode such as "foo" adds nothing and ends in the
        // throw below.
        authMode = string.IsNullOrWhiteSpace(authMode) ? "password" : authMode!;
        var needKey = authMode is "key" or "key-password";
        // In "key" mode a blank key path leaves no method at all, while "key-password" still falls
        // back to the password alone.
        if (needKey && !string.IsNullOrWhiteSpace(keyPath))
            methods.Add(BuildKeyMethod(userName, keyPath!, keyPassphrase));

        var needPassword = authMode is "password" or "key-password";
        if (needPassword)
            methods.Add(new PasswordAuthenticationMethod(userName, password));

        if (methods.Count == 0)
            throw new InvalidOperationException(
                "Не задан способ входа: режим «" + authMode + "» и не указан ключ.");

        return [.. methods];
    }

    private static PrivateKeyAuthenticationMethod BuildKeyMethod(string userName, string keyPath, string? keyPassphrase)
    {
        if (!File.Exists(keyPath))
            throw new InvalidOperationException("Не найден файл ключа: " + keyPath);

        PrivateKeyFile key;
        try
        {
            // An empty passphrase is treated as none, so the key file must then be unencrypted.
            key = string.IsNullOrEmpty(keyPassphrase)
                ? new PrivateKeyFile(keyPath)
                : new PrivateKeyFile(keyPath, keyPassphrase);
        }
        catch (Exception ex)
        {
            // Parse failures, such as a wrong passphrase or an unsupported format, keep the
            // original exception as the inner one.
            throw new InvalidOperationException(
                "Не удалось открыть ключ «" + keyPath + "»: " + Trim(ex.Message), ex);
        }

        return new PrivateKeyAuthenticationMethod(userName, key);
    }

    /// <summary>
    /// Messages longer than 300 characters are cut to 300 with an ellipsis added.
    /// </summary>
    private static string Trim(string message) =>
        message.Length > 300 ? message[..300] + "…" : message;
}
