/*
 * Integration tests of SshTerminalSession's file operations against the server reached through
 * TestServer. Each test connects, gets a remote working folder, and checks the results both
 * through the session and on local disk. MakeLocalTree builds a fixed tree whose three files hold
 * 5, 5 and 7 bytes, plus an empty folder and a file name with a space, and AssertRemoteTreeAsync
 * checks a copy of it. Tests that change the static PreferTarUpload or GlobalPreferShellOps flags
 * restore the old value in finally, because every session reads them.
 */
using TermitMc.Core.Ssh;

namespace TermitMc.Tests;

public class FileTransferTests
{
    private static string MakeLocalTree()
    {
        // The tree holds tree/a.txt, tree/empty/, tree/sub/b.txt and tree/sub/deeper/c d.txt.
        // Their contents add up to 17 bytes.
        var root = Path.Combine(TestServer.LocalDir(), "tree");
        Directory.CreateDirectory(Path.Combine(root, "sub", "deeper"));
        Directory.CreateDirectory(Path.Combine(root, "empty"));
        File.WriteAllText(Path.Combine(root, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(root, "sub", "b.txt"), "bravo");
        File.WriteAllText(Path.Combine(root, "sub", "deeper", "c d.txt"), "charlie");
        return root;
    }

    private static async Task AssertRemoteTreeAsync(SshTerminalSession session, string remoteRoot)
    {
        // Only the top-level names are compared, after an ordinal sort. Any extra entry, such as a
        // link that was not skipped, makes this fail.
        var names = (await session.ListDirectoryAsync(remoteRoot)).Select(e => e.Name).OrderBy(n => n);
        Assert.Equal(new[] { "a.txt", "empty", "sub" }, names);
        var local = Path.Combine(TestServer.LocalDir(), "check.txt");
        // The deepest file, whose name contains a space, is read back to prove that nested folders
        // and such names arrived.
        await session.DownloadPathAsync(remoteRoot + "/sub/deeper/c d.txt", local, isDirectory: false);
        Assert.Equal("charlie", File.ReadAllText(local));
    }

    [Theory]
    [InlineData("Auto")]
    [InlineData("Shell")]
    public async Task FileOperations_OverTheTransport(string transportMode)
    {
        using var session = TestServer.Connect(transportMode);
        // Auto mode must find SFTP, and Shell mode must report it as unavailable. The same steps
        // then have to work either way.
        Assert.Equal(transportMode == "Auto", session.SftpAvailable);
        var dir = await TestServer.RemoteDirAsync(session);

        await session.MakeDirectoryAsync(dir + "/inner dir");
        await session.UploadFileAsync(MakeLocalTree() + "/a.txt", dir + "/inner dir");
        await session.RenameRemoteAsync(dir + "/inner dir", dir + "/renamed");
        Assert.False(await session.RemoteExistsAsync(dir + "/inner dir"));
        Assert.True(await session.RemoteExistsAsync(dir + "/renamed/a.txt"));

        var list = await session.ListDirectoryAsync(dir + "/renamed");
        var entry = Assert.Single(list);
        // The size is 5 because a.txt holds "alpha". FullPath must be the folder path joined with
        // "/".
        Assert.Equal(("a.txt", dir + "/renamed/a.txt", false, 5L), (entry.Name, entry.FullPath, entry.IsDirectory, entry.Size));
        var info = await session.GetRemoteInfoAsync(dir + "/renamed");
        Assert.True(info!.IsDirectory);
        // An empty folder goes without recursion; a binary file comes back byte for byte.
        await session.MakeDirectoryAsync(dir + "/empty");
        await session.DeleteEntryAsync(dir + "/empty", recursive: false);
        Assert.False(await session.RemoteExistsAsync(dir + "/empty"));
        // All 256 byte values are used, so any change to the data in either direction shows up as
        // a mismatch.
        var bytes = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        var local = Path.Combine(TestServer.LocalDir(), "bin.dat");
        File.WriteAllBytes(local, bytes);
        await session.UploadFileAsync(local, dir);
        var back = Path.Combine(TestServer.LocalDir(), "bin.dat");
        await session.DownloadPathAsync(dir + "/bin.dat", back, isDirectory: false);
        Assert.Equal(bytes, File.ReadAllBytes(back));

        await session.DeleteEntryAsync(dir, recursive: true);
        Assert.False(await session.RemoteExistsAsync(dir));
    }

    [Fact]
    public async Task UploadFile_OverScp_ReportsProgressToTheSize()
    {
        using var session = TestServer.Connect();
        var dir = await TestServer.RemoteDirAsync(session);
        var local = Path.Combine(TestServer.LocalDir(), "data.bin");
        File.WriteAllBytes(local, Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray());
        long last = 0;

        // The value of the last progress report is kept, and it must equal the whole 300,000-byte
        // length.
        await session.UploadFileAsync(local, dir, "copy.bin", progress: b => last = b);

        Assert.Equal(300_000, last);
        Assert.Equal(300_000, (await session.GetRemoteInfoAsync(dir + "/copy.bin"))!.Size);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task UploadDirectory_TarStreamOrFileByFile(bool tarUpload)
    {
        var previous = SshTerminalSession.PreferTarUpload;
        SshTerminalSession.PreferTarUpload = tarUpload;
        try
        {
            using var session = TestServer.Connect();
            var dir = await TestServer.RemoteDirAsync(session);
            var errors = new List<string>();
            session.ErrorOccurred += errors.Add;

            // The same tree must arrive with nothing skipped and no errors, whether it goes as a
            // tar stream or file by file.
            var skipped = await session.UploadDirectoryAsync(MakeLocalTree(), dir + "/tree");

            Assert.Empty(skipped);
            Assert.Empty(errors);
            await AssertRemoteTreeAsync(session, dir + "/tree");
        }
        finally
        {
            SshTerminalSession.PreferTarUpload = previous;
        }
    }

    [Fact]
    public async Task UploadDirectory_FailedFileAsksTheHandler_LinksAreReported()
    {
        var previous = SshTerminalSession.PreferTarUpload;
        SshTerminalSession.PreferTarUpload = false;
        try
        {
            using var session = TestServer.Connect();
            var dir = await TestServer.RemoteDirAsync(session);
            var local = MakeLocalTree();
            // The symbolic link must be reported through onLinkSkipped rather than uploaded, which
            // is why the top-level check still sees only three names.
            File.CreateSymbolicLink(Path.Combine(local, "link.txt"), Path.Combine(local, "a.txt"));
            var links = new List<string>();
            // A folder on the server where the file should go makes its copy fail, twice.
            foreach (var part in new[] { "/tree", "/tree/sub", "/tree/sub/b.txt" })
                await session.MakeDirectoryAsync(dir + part);
            var asked = new List<string>();

            // Both handlers return true. The file handler is called twice for sub/b.txt, and that
            // path still ends up in the skipped list next to the link.
            var skipped = await session.UploadDirectoryAsync(local, dir + "/tree",
                onFileFailed: (path, _) => { asked.Add(path); return Task.FromResult(true); },
                onLinkSkipped: (path, _) => { links.Add(path); return Task.FromResult(true); });

            // Skipped paths are relative to the uploaded root and use forward slashes.
            Assert.Equal(new[] { "link.txt", "sub/b.txt" }, skipped.Order());
            Assert.Equal(new[] { "link.txt" }, links);
            Assert.Equal(new[] { "sub/b.txt", "sub/b.txt" }, asked);
            await AssertRemoteTreeAsync(session, dir + "/tree");
        }
        finally
        {
            SshTerminalSession.PreferTarUpload = previous;
        }
    }

    [Fact]
    public async Task GetExistingEntries_FindsTheConflicts()
    {
        using var session = TestServer.Connect();
        var dir = await TestServer.RemoteDirAsync(session);
        await session.UploadDirectoryAsync(MakeLocalTree(), dir);

        // "missing" is not in the result. Only names that exist come back, each with its directory
        // flag and size.
        var existing = await session.GetExistingEntriesAsync(dir, new[] { "a.txt", "sub", "missing" });

        // The names that ls found, with stat's details.
        Assert.Equal(new[] { "a.txt", "sub" }, existing.Keys.Order(StringComparer.Ordinal));
        Assert.Equal((false, 5L), (existing["a.txt"].isDirectory, existing["a.txt"].size));
        Assert.True(existing["sub"].isDirectory);
    }

    [Fact]
    public async Task DownloadFile_LastProgressEqualsItsSize()
    {
        using var session = TestServer.Connect();
        var dir = await TestServer.RemoteDirAsync(session);
        var local = Path.Combine(TestServer.LocalDir(), "big.bin");
        // The size is 1,048,581 bytes, so the transfer cannot end on a round number of bytes.
        File.WriteAllBytes(local, new byte[1_048_581]);
        await session.UploadFileAsync(local, dir);
        var reports = new List<(long done, long total)>();

        var target = Path.Combine(TestServer.LocalDir(), "down", "big.bin");
        await session.DownloadPathAsync(dir + "/big.bin", target, isDirectory: false,
            progress: (done, total) => reports.Add((done, total)));

        // The final report must show done and total both equal to the file size. Earlier reports
        // are not checked.
        Assert.Equal((1_048_581L, 1_048_581L), reports[^1]);
        Assert.Equal(1_048_581, new FileInfo(target).Length);
    }

    [Fact]
    public async Task DownloadFolder_TransportAndTarMakeTheSameTree()
    {
        using var session = TestServer.Connect();
        var dir = await TestServer.RemoteDirAsync(session);
        await session.UploadDirectoryAsync(MakeLocalTree(), dir + "/tree");

        var viaTransport = Path.Combine(TestServer.LocalDir(), "tree");
        await session.DownloadPathAsync(dir + "/tree", viaTransport, isDirectory: true);
        var parent = TestServer.LocalDir();
        // The tar path returns (ok, error) instead of throwing, and the error text becomes the
        // assert message.
        var (ok, error) = await session.TryDownloadDirectoryStreamAsync(dir + "/tree", parent, CancellationToken.None);

        Assert.True(ok, error);
        // Both downloads must rebuild the nested file and the empty folder.
        foreach (var local in new[] { viaTransport, Path.Combine(parent, "tree") })
        {
            Assert.Equal("charlie", File.ReadAllText(Path.Combine(local, "sub", "deeper", "c d.txt")));
            Assert.True(Directory.Exists(Path.Combine(local, "empty")));
        }
    }

    [Theory]
    [InlineData(true, "cp -a")]
    [InlineData(false, "sftp")]
    public async Task CopyWithinServer_ByCpOrThroughTheTransport(bool shellOps, string method)
    {
        var previous = SshTerminalSession.GlobalPreferShellOps;
        SshTerminalSession.GlobalPreferShellOps = shellOps;
        try
        {
            using var session = TestServer.Connect();
            var dir = await TestServer.RemoteDirAsync(session);
            await session.UploadDirectoryAsync(MakeLocalTree(), dir + "/tree");
            await session.MakeDirectoryAsync(dir + "/target");

            // The call returns the name of the method it used: "cp -a" when shell operations are
            // preferred, and "sftp" otherwise.
            Assert.Equal(method, await session.CopyWithinServerAsync(dir + "/tree", dir + "/target"));

            await AssertRemoteTreeAsync(session, dir + "/target/tree");
            // Copying a folder into its own subfolder must throw InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                session.CopyWithinServerAsync(dir + "/tree", dir + "/tree/sub"));
        }
        finally
        {
            SshTerminalSession.GlobalPreferShellOps = previous;
        }
    }

    [Fact]
    public async Task Relay_TarBetweenSessions_AndStreamsIntoAShellTransport()
    {
        using var from = TestServer.Connect();
        using var to = TestServer.Connect("Shell");
        var dir = await TestServer.RemoteDirAsync(from);
        await from.UploadDirectoryAsync(MakeLocalTree(), dir + "/tree");

        // The tar relay goes from an Auto session into a Shell session. Its target parent, tar,
        // does not exist yet.
        var (ok, error) = await SshTerminalSession.TryRelayViaTarAsync(from, dir + "/tree", to, dir + "/tar/tree", CancellationToken.None);
        Assert.True(ok, error);
        await AssertRemoteTreeAsync(to, dir + "/tar/tree");

        long cumulative = 0;
        await SshTerminalSession.RelayToAsync(from, dir + "/tree", to, dir + "/stream", isDirectory: true,
            CancellationToken.None, cumulative: b => cumulative = b);
        // cumulative is the running byte count, and its last value must be the 17 bytes of file
        // content (5 + 5 + 7).
        Assert.Equal(5 + 5 + 7, cumulative);
        await AssertRemoteTreeAsync(to, dir + "/stream");
    }

    [Fact]
    public async Task Properties_StatChmodChownSizeKind()
    {
        using var session = TestServer.Connect();
        var dir = await TestServer.RemoteDirAsync(session);
        await session.UploadDirectoryAsync(MakeLocalTree(), dir + "/tree");
        var file = dir + "/tree/a.txt";

        // The mode is given as "0640", and stat reports it back as "640".
        await session.ChangePermissionsAsync(file, "0640", recursive: false);
        await session.ChangeOwnerAsync(file, TestServer.User, TestServer.User, recursive: false);
        var stat = await session.StatEntryAsync(file);
        Assert.Equal(("640", TestServer.User, TestServer.User), stat);
        // A two-digit mode ("44") and an unknown user must both throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.ChangePermissionsAsync(file, "44", false));
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.ChangeOwnerAsync(file, "no-such-user", "", false));

        // du counts the folders' own blocks as well as the 17 bytes of the files.
        Assert.True(await session.GetRemoteDirSizeAsync(dir + "/tree") >= 17);
        // Kinds are given as characters: F for a file, D for a folder and N for a missing path.
        Assert.Equal('F', await session.RemotePathKindAsync(file));
        Assert.Equal('D', await session.RemotePathKindAsync(dir + "/tree"));
        Assert.Equal('N', await session.RemotePathKindAsync(dir + "/none"));
    }
}
