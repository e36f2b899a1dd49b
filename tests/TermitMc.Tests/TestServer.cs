/*
 * Holds the test SSH server's connection settings, read from environment variables on each access,
 * and the helpers the tests share. These helpers open a session with chosen options, create fresh
 * remote and local folders, and run a local tool with its exit code checked. TerminalOutput
 * gathers the decoded terminal stream under a lock and polls it until the expected text appears.
 * Test parallelization is turned off for the whole assembly, so tests never use the server or the
 * process environment at the same time.
 */
using System.Diagnostics;
using System.Text;
using TermitMc.Core.Ssh;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TermitMc.Tests;

/// <summary>
/// The OpenSSH server that tests/run.sh starts on 127.0.0.1, and small helpers around it.
/// </summary>
internal static class TestServer
{
    public static string Host => Env("TERMIT_SSH_HOST");
    public static int Port => int.Parse(Env("TERMIT_SSH_PORT"));
    public static string User => Env("TERMIT_SSH_USER");
    public static string UserWithoutSudo => Env("TERMIT_SSH_USER_NOSUDO");
    public static string Password => Env("TERMIT_SSH_PASSWORD");

    /// <summary>
    /// An unset or empty variable throws with a message naming it, instead of failing later with a
    /// null host or a parse error.
    /// </summary>
    private static string Env(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value
            ? value
            : throw new InvalidOperationException(name + " is not set: run the tests with tests/run.sh, which starts the SSH server.");

    /// <summary>
    /// Every option maps to a constructor argument, and 30 is passed as given. The user falls back
    /// to the default test user, while the password is always the shared one.
    /// </summary>
    public static SshTerminalSession Connect(string transportMode = "Auto", string? user = null,
        bool cwdTracking = false, bool runAsRoot = false, string encoding = "UTF-8",
        string? algorithms = null, string authMode = "password", string keyPath = "", string keyPassphrase = "") =>
        new(Host, Port, user ?? User, Password, cwdTracking, 30, algorithms, encoding, transportMode,
            runAsRoot, authMode, keyPath, keyPassphrase);

    /// <summary>A fresh folder in the user's home on the server.</summary>
    public static async Task<string> RemoteDirAsync(SshTerminalSession session)
    {
        // Eight hex digits of a new GUID make the name unique per call, under the session's home
        // folder.
        var dir = session.HomeDirectory + "/t-" + Guid.NewGuid().ToString("N")[..8];
        await session.MakeDirectoryAsync(dir);
        return dir;
    }

    public static string LocalDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "termitmc-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Standard output and standard error are both kept for the failure message.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit code fails the test, showing the command and everything it printed.
        Assert.True(process.ExitCode == 0, file + " " + arguments + ": " + output);
        return output;
    }
}

/// <summary>Collects what the terminal shows, as the terminal tab does through DataReceived.</summary>
internal sealed class TerminalOutput
{
    private readonly StringBuilder _text = new();

    public TerminalOutput(SshTerminalSession session)
    {
        session.DataReceived += data =>
        {
            // Appends and reads of Text share the lock on the builder, so a read never sees it
            // half-appended.
            lock (_text) _text.Append(Encoding.UTF8.GetString(data));
        };
    }

    public string Text
    {
        get { lock (_text) return _text.ToString(); }
    }

    public async Task<string> WaitForAsync(string expected, int seconds = 15)
    {
        // Polls every 50 ms until the deadline; on timeout, the error shows the whole terminal
        // text seen so far.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (Text.Contains(expected, StringComparison.Ordinal))
                return Text;
            await Task.Delay(50);
        }
        throw new Xunit.Sdk.XunitException($"«{expected}» did not arrive; the terminal shows:\n{Text}");
    }
}
