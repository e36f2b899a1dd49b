/*
 * Drives SshTerminalSession against the live test server through its interactive shell. Typed
 * bytes go in through Write, and everything the shell prints is collected by TerminalOutput from
 * DataReceived and awaited as text. Each shell test attaches the collector before calling
 * BeginForwarding, so early output is not lost. Other tests cover relative path resolution from a
 * reported folder, authentication failures, entering a root shell through sudo, folder reports as
 * OSC 7 sequences, conversion to and from a non-UTF-8 encoding, and restricting the offered
 * algorithms.
 */
using System.Text;
using Renci.SshNet.Common;
using TermitMc.Core.Ssh;

namespace TermitMc.Tests;

public class SessionTests
{
    /// <summary>
    /// Text is always encoded as UTF-8 here; any conversion to the session's encoding happens
    /// inside the session.
    /// </summary>
    private static void Type(SshTerminalSession session, string text) => session.Write(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task Shell_OutputOfTypedCommand_Resize_Transcript_Dispose()
    {
        var session = TestServer.Connect();
        var output = new TerminalOutput(session);
        var closing = false;
        session.Closing += () => closing = true;
        session.BeginForwarding();

        Type(session, "echo $((6*7))-done\n");
        await output.WaitForAsync("42-done");
        // After resizing to 123 columns and 45 rows, stty size prints rows first, hence "45 123".
        session.Resize(123, 45);
        Type(session, "stty size\n");
        await output.WaitForAsync("45 123");
        // The transcript still holds output that has already been forwarded to the terminal.
        Assert.Contains("42-done", Encoding.UTF8.GetString(session.GetTranscriptBytes()));

        // Dispose is called directly rather than through using, so Closing and IsConnected can be
        // checked afterwards.
        session.Dispose();
        Assert.True(closing);
        Assert.False(session.IsConnected);
    }

    [Fact]
    public void ReportedFolder_IsTheBaseOfRelativePaths()
    {
        using var session = TestServer.Connect();
        Assert.False(session.HasCwdReport);
        // Without a report, relative paths resolve against the home folder.
        Assert.Equal(session.HomeDirectory + "/x", session.ResolveRemotePath("x"));

        session.ReportCwd("/var/tmp");
        Assert.True(session.HasCwdReport);
        Assert.Equal("/var/tmp/x", session.ResolveRemotePath("x"));
        // A tilde path still resolves to home and an absolute path is kept as is, even after a
        // report.
        Assert.Equal(session.HomeDirectory + "/y", session.ResolveRemotePath("~/y"));
        Assert.Equal("/etc", session.ResolveRemotePath("/etc"));
    }

    [Fact]
    public void WrongPassword_FailsToConnect()
    {
        // The constructor connects at once, so a wrong password throws from new itself.
        Assert.Throws<SshAuthenticationException>(() =>
            new SshTerminalSession(TestServer.Host, TestServer.Port, TestServer.User, "wrong-password"));
    }

    [Fact]
    public void Auth_RefusesKeyModeWithoutKey_AndMissingKeyFile()
    {
        // Both refusals come from BuildConnectionInfo before any connection, so host h is never
        // contacted: one for key mode with an empty key path, one for a key file that does not
        // exist.
        var noKey = Assert.Throws<InvalidOperationException>(() =>
            SshAuth.BuildConnectionInfo("h", 22, "u", "key", null, "", null));
        Assert.Contains("не указан ключ", noKey.Message);
        var missing = Assert.Throws<InvalidOperationException>(() =>
            SshAuth.BuildConnectionInfo("h", 22, "u", "key-password", "p", "/nonexistent/id_ed25519", null));
        Assert.Contains("Не найден файл ключа", missing.Message);
    }

    [Fact]
    public async Task RunAsRoot_EntersRootShell()
    {
        using var session = TestServer.Connect(runAsRoot: true);
        var output = new TerminalOutput(session);
        session.BeginForwarding();
        // The session types sudo -i itself, and its echo in the output marks the switch as
        // started.
        await output.WaitForAsync("sudo -i");
        Assert.True(session.IsRootShellActive);
        // The pause gives the root shell time to start before the next command is typed, so id
        // runs as root.
        await Task.Delay(500);
        Type(session, "echo uid=$(id -u)\n");
        await output.WaitForAsync("uid=0");
    }

    [Fact]
    public async Task RunAsRoot_ReportsTheRootShellsFullFolder()
    {
        using var session = TestServer.Connect(cwdTracking: true, runAsRoot: true);
        var output = new TerminalOutput(session);
        session.BeginForwarding();
        // The first report comes from the root shell, in root's home.
        await output.WaitForAsync("\u001b]7;file://t/root\u0007");
        // The folder is made under root's home, so the next report must carry the full path below
        // it.
        Type(session, "mkdir -p ~/bar-sub && cd ~/bar-sub\n");
        await output.WaitForAsync("\u001b]7;file://t/root/bar-sub\u0007");
    }

    [Fact]
    public async Task RunAsRoot_RefusedSudo_ReportsError()
    {
        using var session = TestServer.Connect(user: TestServer.UserWithoutSudo, runAsRoot: true);
        var error = new TaskCompletionSource<string>();
        session.ErrorOccurred += message => error.TrySetResult(message);
        // Refusal arrives as an ErrorOccurred message, and the 20-second limit keeps a silent
        // session from hanging the test.
        var reported = await error.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Contains("sudo", reported);
        Assert.False(session.IsRootShellActive);
    }

    [Fact]
    public async Task CwdTracking_BashReportsFolderAsOsc7()
    {
        using var session = TestServer.Connect(cwdTracking: true);
        var output = new TerminalOutput(session);
        session.BeginForwarding();
        // The delay lets the shell finish starting before cd is typed.
        await Task.Delay(1500);
        Type(session, "cd /tmp\n");
        await output.WaitForAsync("\u001b]7;file://t/tmp\u0007");
    }

    [Fact]
    public async Task NonUtf8Encoding_IsConvertedBothWays()
    {
        using var session = TestServer.Connect(encoding: "windows-1251");
        var output = new TerminalOutput(session);
        session.BeginForwarding();
        // Typed text reaches the server in cp1251: cat stores what the terminal sent.
        var file = session.HomeDirectory + "/enc-" + Guid.NewGuid().ToString("N")[..6];
        Type(session, $"cat > {file}\n");
        await Task.Delay(500);
        // Ctrl-D after the newline ends cat's input, so the file holds exactly the typed line.
        Type(session, "Привет\n\u0004");
        // Output in cp1251 reaches the terminal as UTF-8; the command line itself holds only octal escapes.
        Type(session, "printf '\\320\\356\\354-end\\n'\n");
        await output.WaitForAsync("Ром-end");

        var local = Path.Combine(TestServer.LocalDir(), "enc.txt");
        await session.DownloadPathAsync(file, local, isDirectory: false);
        // Code-page encodings are not built into .NET Core and must be registered before
        // GetEncoding(1251).
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The downloaded bytes must equal the typed text in that code page, newline included.
        Assert.Equal(Encoding.GetEncoding(1251).GetBytes("Привет\n"), File.ReadAllBytes(local));
    }

    [Fact]
    public void AlgorithmOverrides_KeepOnlyTheNamedOnes()
    {
        // Keeping only named algorithms that the server offers still lets the connection succeed.
        using (TestServer.Connect(algorithms: "kex=curve25519-sha256;mac=hmac-sha2-256"))
        {
        }
        // No known name in the list: the list is left as it was.
        using (TestServer.Connect(algorithms: "kex=no-such-kex"))
        {
        }
        // The only key exchange left is one the server does not offer.
        Assert.ThrowsAny<SshException>(() => TestServer.Connect(algorithms: "kex=diffie-hellman-group14-sha1"));
    }
}
