/*
 * Exercises SSH key handling against the live test server. Keys are generated with ssh-keygen into
 * a fresh temporary folder, then installed either through an open password session or through a
 * separate password login, and finally used to log in by key. An install returns an empty string
 * on success, and installing twice must not duplicate the authorized_keys line. A separate test
 * checks that SshKeyFile.Inspect tells the format and encryption from the key file alone.
 */
using Renci.SshNet.Common;
using TermitMc.Core.Ssh;

namespace TermitMc.Tests;

public class KeyTests
{
    private static string NewKey(string passphrase)
    {
        // Each call gets a new temporary folder from LocalDir, so ssh-keygen never finds an
        // existing file to ask about overwriting. The public half is written beside it with a .pub
        // suffix, which the tests rely on.
        var path = Path.Combine(TestServer.LocalDir(), "id_ed25519");
        // -N sets the passphrase, and an empty string between the quotes gives an unencrypted key.
        // Run fails the test if ssh-keygen exits with a nonzero code.
        TestServer.Run("ssh-keygen", $"-q -t ed25519 -N \"{passphrase}\" -C termit-test -f {path}");
        return path;
    }

    [Fact]
    public async Task InstallPublicKey_FromTheSession_ThenKeyLogin()
    {
        var key = NewKey("");
        // The password session is closed before the key login, so the second connection shows that
        // the key alone authenticates.
        using (var session = TestServer.Connect())
            Assert.Equal("", await session.InstallPublicKeyAsync(key + ".pub"));

        using var byKey = TestServer.Connect(authMode: "key", keyPath: key);
        Assert.True(byKey.IsConnected);
    }

    [Fact]
    public async Task InstallWithPassword_AddsTheLineOnce_ThenKeyPasswordLogin()
    {
        var key = NewKey("secret phrase");
        Assert.Equal("", await SshKeyInstaller.InstallWithPasswordAsync(TestServer.Host, TestServer.Port, TestServer.User, TestServer.Password, key + ".pub"));
        // This second, identical install is what the Single check below guards against.
        Assert.Equal("", await SshKeyInstaller.InstallWithPasswordAsync(TestServer.Host, TestServer.Port, TestServer.User, TestServer.Password, key + ".pub"));

        using var session = TestServer.Connect(authMode: "key-password", keyPath: key, keyPassphrase: "secret phrase");
        var local = Path.Combine(TestServer.LocalDir(), "authorized_keys");
        await session.DownloadPathAsync("~/.ssh/authorized_keys", local, isDirectory: false);
        var line = File.ReadAllText(key + ".pub").Trim();
        // Compares each downloaded line with the trimmed public key text; Single fails whether the
        // line is missing or repeated.
        Assert.Single(File.ReadAllLines(local), l => l == line);
        // StatEntryAsync returns a nullable tuple, and its octal member holds the mode as a
        // string.
        Assert.Equal("600", (await session.StatEntryAsync("~/.ssh/authorized_keys"))!.Value.octal);

        await Assert.ThrowsAsync<SshAuthenticationException>(() =>
            SshKeyInstaller.InstallWithPasswordAsync(TestServer.Host, TestServer.Port, TestServer.User, "wrong-password", key + ".pub"));
    }

    [Fact]
    public void Inspect_TellsFormatAndEncryption()
    {
        Assert.Equal(new SshKeyFile(SshKeyFormat.OpenSsh, false), SshKeyFile.Inspect(NewKey("")));
        Assert.Equal(new SshKeyFile(SshKeyFormat.OpenSsh, true), SshKeyFile.Inspect(NewKey("passphrase")));
        var pem = Path.Combine(TestServer.LocalDir(), "id_rsa");
        TestServer.Run("ssh-keygen", $"-q -t rsa -b 2048 -m PEM -N \"passphrase\" -f {pem}");
        Assert.Equal(new SshKeyFile(SshKeyFormat.Pem, true), SshKeyFile.Inspect(pem));

        var ppk = Path.Combine(TestServer.LocalDir(), "key.ppk");
        // Only header lines are written and there is no key body, so Inspect must decide the
        // format and encryption from the header alone.
        File.WriteAllText(ppk, "PuTTY-User-Key-File-3: ssh-ed25519\nEncryption: aes256-cbc\nComment: k\n");
        var info = SshKeyFile.Inspect(ppk);
        Assert.Equal(new SshKeyFile(SshKeyFormat.PuTTY, true), info);
        Assert.Contains("PuTTY", info.Hint);

        // A .pub file and a missing path both come back as unsupported rather than throwing.
        Assert.False(SshKeyFile.Inspect(pem + ".pub").IsSupported);
        Assert.False(SshKeyFile.Inspect("/nonexistent/key").IsSupported);
    }
}
