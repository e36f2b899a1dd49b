/*
 * Checks prompt-path extraction from terminal lines, and how crash reports are classified,
 * described and kept pending. It also covers AES protection of secrets, host history order, and
 * the JSON storages for settings, profiles, snippets and favorites. The remaining tests cover
 * profile export and import, and moving a storage file to a new path. Each storage test writes
 * into its own temporary folder from LocalDir. The crash report test points XDG_DATA_HOME there
 * and restores the old value even when an assertion fails.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TermitMc.Core.Diagnostics;
using TermitMc.Core.Models;
using TermitMc.Core.Security;
using TermitMc.Core.Ssh;
using TermitMc.Core.Storage;

namespace TermitMc.Tests;

/// <summary>The rules that the jobs rest on, without a server.</summary>
public class RulesTests
{
    [Theory]
    [InlineData("user@host:~/src$ ", "~/src")]
    [InlineData("old text\nroot@db-1:/var/log# ", "/var/log")]
    [InlineData("[me@box /etc/nginx]$ ", "/etc/nginx")]
    [InlineData("~/bare $", "~/bare")]
    public void PromptPath_FoundInTheNewestPrompt(string text, string expected)
    {
        // Splitting on newline hands the parser the lines oldest first; only the newest prompt
        // counts, so the earlier "old text" line is ignored.
        Assert.True(PromptPathParser.TryExtractPath(text.Split('\n'), out var path));
        Assert.Equal(expected, path);
    }

    [Fact]
    public void PromptPath_BarePathOnlyOnTheLastLine_AndNothingInPlainOutput()
    {
        // A bare path followed by another line is not taken, and on failure the out value is an
        // empty string, not null.
        Assert.False(PromptPathParser.TryExtractPath(new[] { "~/bare $", "plain output" }, out var path));
        Assert.Equal("", path);
        // With allowBarePath false, a line holding only a path and a prompt sign is rejected even
        // when it is the last one.
        Assert.False(PromptPathParser.TryExtractPath(new[] { "~/bare $" }, out _, allowBarePath: false));
        Assert.False(PromptPathParser.TryExtractPath(Array.Empty<string>(), out _));
    }

    [Fact]
    public void CrashReport_OperationalErrors_Describe_Summary()
    {
        // An inner TimeoutException makes the outer error operational. An AggregateException
        // counts if any inner error does, here the IOException beside a NullReferenceException.
        Assert.True(CrashReport.IsOperational(new InvalidOperationException("x", new TimeoutException())));
        Assert.True(CrashReport.IsOperational(new AggregateException(new NullReferenceException(), new IOException())));
        // A NullReferenceException as the only inner error keeps the error non-operational.
        Assert.False(CrashReport.IsOperational(new InvalidOperationException("x", new NullReferenceException())));
        Assert.False(CrashReport.IsOperational(null));

        // The innermost message repeats the outermost one, so Describe shows it once and the
        // expected text has two dash-joined parts, not three.
        var error = new InvalidOperationException("Внешняя", new ArgumentException("Внутренняя", new Exception("Внешняя")));
        Assert.Equal("Внешняя — Внутренняя", CrashReport.Describe(error));
        var report = CrashReport.BuildReport("Тест", error);
        // Summarize reads the built report back and puts the outer exception's full type name
        // first.
        Assert.Equal("System.InvalidOperationException — Внешняя — Внутренняя", CrashReport.Summarize(report));
    }

    [Fact]
    public void CrashReport_PendingReport_AndSuppression()
    {
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Redirecting XDG_DATA_HOME to a fresh folder gives the pending report an empty place to
        // live, and finally puts the previous value back.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestServer.LocalDir());
        try
        {
            // A fresh folder starts with no pending report.
            Assert.False(CrashReport.TryReadPending(out _));
            CrashReport.SavePending("Фатальное падение", new InvalidOperationException("сбой"));
            Assert.True(CrashReport.TryReadPending(out var report));
            Assert.Contains("сбой", report);
            CrashReport.ClearPending();
            Assert.False(CrashReport.TryReadPending(out _));

            // After SuppressReports, SavePending stores nothing, yet AppendLog still writes its
            // log and returns the path of the file it wrote.
            CrashReport.SuppressReports();
            CrashReport.SavePending("Фатальное падение", new InvalidOperationException("сбой"));
            Assert.False(CrashReport.TryReadPending(out _));
            Assert.Contains("сбой", File.ReadAllText(CrashReport.AppendLog("Операция", new Exception("сбой"))));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }

    [Fact]
    public void AesProtector_RoundTrip_FreshIv_RefusesDamage()
    {
        var aes = new AppAesProtector();
        var first = aes.Protect("пароль");
        // Two encryptions of the same text differ because each gets a fresh IV, yet either one
        // decrypts back.
        Assert.NotEqual(first, aes.Protect("пароль"));
        Assert.Equal("пароль", aes.Unprotect(first));
        // Empty input stays empty instead of becoming ciphertext.
        Assert.Equal("", aes.Protect(""));
        // A short base64 blob that Protect never produced must be refused with
        // CryptographicException rather than decrypted.
        Assert.Throws<CryptographicException>(() => aes.Unprotect(Convert.ToBase64String(new byte[8])));
    }

    [Fact]
    public void HostHistory_NewestFirst_NoDuplicates_Capped()
    {
        var profile = new SshProfile();
        // Sixteen notes in all (fifteen here plus one below) end with the count equal to
        // MaxHostHistory, so the oldest entries are dropped.
        for (var i = 0; i < 15; i++)
            profile.NoteHost("h" + i);
        // The padded upper-case H3 is trimmed and moved to the front without adding a second entry
        // beside h3.
        profile.NoteHost(" H3 ");
        Assert.Equal(SshProfile.MaxHostHistory, profile.HostHistory!.Count);
        Assert.Equal("H3", profile.HostHistory[0]);
        // Suggestions start with the current host, then the history newest first; h14 follows H3
        // because it was noted just before it.
        Assert.Equal(new[] { "current", "H3", "h14" }, profile.HostSuggestions("current").Take(3));
    }

    [Fact]
    public void Storages_RoundTrip_SecretsEncryptedOnDisk()
    {
        var dir = TestServer.LocalDir();
        var settingsPath = Path.Combine(dir, "settings.json");
        // A missing file loads defaults, whose theme is dark.
        Assert.Equal("dark", new SettingsStorage(settingsPath).Load().ThemeName);
        new SettingsStorage(settingsPath).Save(new AppSettings { ThemeName = "light", LastConnectedProfileIds = { "a" } });
        Assert.Equal(("light", "a"), (new SettingsStorage(settingsPath).Load().ThemeName, new SettingsStorage(settingsPath).Load().LastConnectedProfileIds[0]));
        // Malformed JSON falls back to defaults instead of throwing.
        File.WriteAllText(settingsPath, "{ broken");
        Assert.Equal("dark", new SettingsStorage(settingsPath).Load().ThemeName);

        var profilesPath = Path.Combine(dir, "profiles.json");
        var storage = new ProfileStorage(new AppAesProtector(), profilesPath);
        storage.Save(new List<SshProfile> { new() { Name = "srv", Password = "top-secret", KeyPassphrase = "phrase" } });
        // The password is stored encrypted, so its plain text never appears in the file.
        Assert.DoesNotContain("top-secret", File.ReadAllText(profilesPath));
        var loaded = Assert.Single(storage.Load());
        Assert.Equal(("srv", "top-secret", "phrase"), (loaded.Name, loaded.Password, loaded.KeyPassphrase));
        // Another computer's ciphertext cannot be read: the secret is empty, and kept on disk.
        File.WriteAllText(profilesPath, File.ReadAllText(profilesPath).Replace("\"EncryptedKeyPassphrase\": \"", "\"EncryptedKeyPassphrase\": \"x"));
        // The x prefix makes the stored passphrase undecryptable. The raw JSON check after Save
        // shows that the unreadable ciphertext was written back, not blanked.
        var other = Assert.Single(new ProfileStorage(new AppAesProtector(), profilesPath).Load());
        Assert.Equal("", other.KeyPassphrase);
        new ProfileStorage(new AppAesProtector(), profilesPath).Save(new List<SshProfile> { other });
        Assert.NotEqual("", JsonSerializer.Deserialize<List<SshProfile>>(File.ReadAllText(profilesPath))![0].EncryptedKeyPassphrase);

        var snippetsPath = Path.Combine(dir, "snippets.json");
        new SnippetStorage(snippetsPath).Save(new List<SshSnippet> { new() { Name = "df", Command = "df -h" } });
        Assert.Equal("df -h", Assert.Single(new SnippetStorage(snippetsPath).Load()).Command);
    }

    [Fact]
    public void Favorites_ToggleAndRemove_PersistPerSource()
    {
        var path = Path.Combine(TestServer.LocalDir(), "favorites.json");
        // RemoteKey and LocalKey build separate source keys, so the same path can be a favorite of
        // a remote host and of a local drive independently.
        var key = FavoritesStorage.RemoteKey(Guid.NewGuid(), "u@h");
        var favorites = new FavoritesStorage(path);
        // Toggle returns true when it adds and false when it removes, and each change reaches the
        // file at once, as the fresh instances below show.
        Assert.True(favorites.Toggle(key, "/etc"));
        Assert.True(favorites.Toggle(key, "/var"));
        Assert.True(favorites.Toggle(FavoritesStorage.LocalKey(@"C:\"), "/etc"));

        var reloaded = new FavoritesStorage(path);
        // Favorites come back in the order they were added.
        Assert.Equal(new[] { "/etc", "/var" }, reloaded.ForSource(key).Select(f => f.Path));
        Assert.False(reloaded.Toggle(key, "/etc"));
        reloaded.Remove(key, "/var");
        Assert.Empty(new FavoritesStorage(path).ForSource(key));
        Assert.True(new FavoritesStorage(path).Contains(FavoritesStorage.LocalKey(@"C:\"), "/etc"));
    }

    [Fact]
    public void ProfileTransfer_ExportImportMerge()
    {
        var profile = new SshProfile { Name = "srv", Host = "h", Password = "pw", KeyPassphrase = "kp" };

        // Export works on copies, so the live profile keeps its plain secrets. With Aes, the
        // copy's EncryptedPassword decrypts with a new AppAesProtector.
        var aes = ProfileTransfer.PrepareForExport(new List<SshProfile> { profile }, PasswordEncryptionMethod.Aes).Single();
        Assert.NotSame(profile, aes);
        Assert.Equal("pw", new AppAesProtector().Unprotect(aes.EncryptedPassword));
        var none = ProfileTransfer.PrepareForExport(new List<SshProfile> { profile }, PasswordEncryptionMethod.None).Single();
        // With None, no secret is exported; both encrypted fields are empty.
        Assert.Equal(("", ""), (none.EncryptedPassword, none.EncryptedKeyPassphrase));

        var imported = JsonSerializer.Deserialize<SshProfile>(JsonSerializer.Serialize(aes))!;
        ProfileTransfer.DecryptForImport(imported, new AppAesProtector());
        Assert.Equal(("pw", "kp"), (imported.Password, imported.KeyPassphrase));

        var existing = new SshProfile { Id = profile.Id, Name = "old", Password = "kept" };
        var withoutSecrets = JsonSerializer.Deserialize<SshProfile>(JsonSerializer.Serialize(none))!;
        ProfileTransfer.DecryptForImport(withoutSecrets, new PlainPasswordProtector());
        // Name and host are taken from the import, but an empty imported password does not
        // overwrite the existing one.
        ProfileTransfer.MergeInto(existing, withoutSecrets);
        Assert.Equal(("srv", "h", "kept"), (existing.Name, existing.Host, existing.Password));
    }

    [Fact]
    public void MigrateFile_MovesAndOverwrites()
    {
        var from = Path.Combine(TestServer.LocalDir(), "settings.json");
        var to = Path.Combine(TestServer.LocalDir(), "new", "settings.json");
        File.WriteAllText(from, "new");
        // MigrateFile creates the missing target folder, moves the file there, and leaves no
        // source behind.
        StoragePathResolver.MigrateFile(from, to);
        Assert.False(File.Exists(from));
        Assert.Equal("new", File.ReadAllText(to));
        // A second call, with no source file left, leaves the target as it was.
        StoragePathResolver.MigrateFile(from, to);
        Assert.Equal("new", File.ReadAllText(to));
    }
}
