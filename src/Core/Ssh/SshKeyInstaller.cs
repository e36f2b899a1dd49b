using Renci.SshNet;

namespace TermitMc.Core.Ssh;

/// <summary>
/// Установка публичного ключа в ~/.ssh/authorized_keys на сервере.
/// </summary>
public static class SshKeyInstaller
{
    /// <summary>
    /// Команда shell: создаёт ~/.ssh (700) и authorized_keys (600) и дописывает строку ключа,
    /// если такой строки там ещё нет. Ключ передаётся одним аргументом в одинарных кавычках.
    /// </summary>
    public static string BuildInstallCommand(string publicKeyLine)
    {
        var key = SshTerminalSession.QuoteShellArg(publicKeyLine.Trim());
        const string file = "\"$HOME/.ssh/authorized_keys\"";
        // A file whose last line has no newline gets one first, so the key starts on its own line.
        return "umask 077; mkdir -p \"$HOME/.ssh\" && chmod 700 \"$HOME/.ssh\" && " +
               $"touch {file} && chmod 600 {file} && " +
               $"{{ grep -qxF -- {key} {file} || {{ " +
               $"if [ -s {file} ] && [ -n \"$(tail -c 1 {file})\" ]; then echo >> {file}; fi; " +
               $"printf '%s\\n' {key} >> {file}; }}; }}";
    }

    /// <summary>
    /// Входит по паролю, ставит ключ и возвращает "" при успехе или текст ошибки.
    /// Неверный пароль пробрасывается как <see cref="Renci.SshNet.Common.SshAuthenticationException"/>.
    /// </summary>
    public static Task<string> InstallWithPasswordAsync(string host, int port, string userName,
        string password, string pubKeyPath) =>
        Task.Run(() =>
        {
            var pubLine = File.ReadAllText(pubKeyPath).Trim();
            var info = SshAuth.BuildConnectionInfo(host, port, userName, "password", password, null, null);
            info.Timeout = TimeSpan.FromSeconds(15);
            using var client = new SshClient(info);
            client.Connect();
            using var cmd = client.CreateCommand(BuildInstallCommand(pubLine));
            cmd.CommandTimeout = TimeSpan.FromSeconds(30);
            var output = cmd.Execute();
            if (cmd.ExitStatus == 0)
                return "";
            var detail = string.IsNullOrWhiteSpace(cmd.Error) ? output : cmd.Error;
            return string.IsNullOrWhiteSpace(detail) ? $"код выхода {cmd.ExitStatus}." : detail.Trim();
        });
}
