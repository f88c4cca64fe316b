/*
 * Windows storage is tested inside a temporary folder that each test instance creates and Dispose
 * deletes. DpapiTunnelStore is given NameBoundEncoder and PlainFileSystem, so its files can be
 * read back as plain text. The tunnel tests cover save, list, case-insensitive load, delete,
 * rejection of a path-like name, and a casing rename whose write fails. The DataFolderGuard tests
 * prepare a fresh root, a root with foreign ownership, and a root reported as a link, checking the
 * report and what is left on disk.
 */
using System.Text;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Platform.Branding;
using ZalvaRa.Platform.Windows.Storage;
using ZalvaRa.Tests;
using static ZalvaRa.Tests.TestConf;

namespace ZalvaRa.Platform.Windows.Tests;

public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("zalvara-win-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task TunnelsAreSavedListedReadBackAndDeleted()
    {
        var store = new DpapiTunnelStore(Path.Combine(_folder, "Tunnels"), new NameBoundEncoder(), new PlainFileSystem());
        var text = Conf();
        // The configuration is disposed right after saving, so the store cannot rely on keeping
        // it.
        using (var configuration = ConfParser.Parse("office", text).Configuration!)
        {
            await store.SaveAsync(configuration, CancellationToken.None);
        }

        Assert.Equal(["office"], await store.ListAsync(CancellationToken.None));
        // The file holds the encoder's form, bound to the name.
        var file = await File.ReadAllBytesAsync(Path.Combine(_folder, "Tunnels", "office.conf.dpapi"));
        // The stored file is named after the tunnel with a .conf.dpapi suffix, and its encoded
        // content begins with the name and a newline.
        Assert.StartsWith("office\n", Encoding.UTF8.GetString(file), StringComparison.Ordinal);

        // Loading by a different casing finds the tunnel and reports the name in its stored
        // casing.
        using (var loaded = await store.TryLoadAsync("OFFICE", CancellationToken.None))
        {
            Assert.NotNull(loaded);
            Assert.Equal("office", loaded.Name);
            using var expected = ConfParser.Parse("office", text).Configuration!;
            // The configurations are compared through their written form.
            Assert.Equal(ConfWriter.WriteUtf8(expected), ConfWriter.WriteUtf8(loaded));
        }

        Assert.True(await store.DeleteAsync("office", CancellationToken.None));
        Assert.Empty(await store.ListAsync(CancellationToken.None));
        Assert.Null(await store.TryLoadAsync("office", CancellationToken.None));
        // A name containing a parent path throws rather than returning null.
        await Assert.ThrowsAsync<ArgumentException>(() => store.TryLoadAsync(@"..\office", CancellationToken.None));
    }

    [Fact]
    public async Task ARenameInCasingWhoseWriteFailsKeepsTheStoredTunnel()
    {
        var directory = Path.Combine(_folder, "Tunnels");
        var store = new DpapiTunnelStore(directory, new NameBoundEncoder(), new PlainFileSystem());
        var text = Conf();
        // The same text under a name differing only in casing, so the second save is a rename.
        using var office = ConfParser.Parse("Office", text).Configuration!;
        using var renamed = ConfParser.Parse("OFFICE", text).Configuration!;
        await store.SaveAsync(office, CancellationToken.None);
        // A folder in the new file's place makes its write fail.
        Directory.CreateDirectory(Path.Combine(directory, "OFFICE.conf.dpapi"));

        // ThrowsAnyAsync also accepts exception types derived from IOException.
        await Assert.ThrowsAnyAsync<IOException>(() => store.SaveAsync(renamed, CancellationToken.None));

        // The old casing is still listed and loadable, so the earlier file was not removed before
        // the failed write.
        Assert.Equal(["Office"], await store.ListAsync(CancellationToken.None));
        using var kept = await store.TryLoadAsync("Office", CancellationToken.None);
        Assert.NotNull(kept);
    }

    [Fact]
    public void AFreshDataFolderIsCreatedWithItsSubfolders()
    {
        var paths = Paths();

        var report = new DataFolderGuard(new PlainFileSystem()).Prepare(paths);

        // Compared as one value; the report is built on a temp folder holding nothing yet.
        Assert.Equal(new DataFolderReport(true, false, 0), report);
        // All nine subfolders have to exist after one Prepare call.
        Assert.All(new[] { paths.Tunnels, paths.Active, paths.Logs, paths.PolicyState, paths.Backup, paths.Updates,
            paths.Profile, paths.History, paths.Settings }, folder => Assert.True(Directory.Exists(folder)));
    }

    [Fact]
    public void AForeignRootIsRepairedKeepingOnlyKnownTrustedContent()
    {
        var paths = Paths();
        Directory.CreateDirectory(paths.Tunnels);
        Directory.CreateDirectory(Path.Combine(paths.Root, "Planted"));
        File.WriteAllText(paths.PlainPolicyFile, "{}");
        File.WriteAllText(Path.Combine(paths.Root, "notes.txt"), "x");
        var kept = Path.Combine(paths.Tunnels, "home.conf.dpapi");
        var foreign = Path.Combine(paths.Tunnels, "evil.conf.dpapi");
        File.WriteAllText(kept, "k");
        File.WriteAllText(foreign, "f");
        var fileSystem = new PlainFileSystem();
        // The root was created by a user; one tunnel file was dropped there by that user.
        fileSystem.Entries[paths.Root] = new ProtectedEntry(true, false, "S-1-5-21-1-2-3-1001", false);
        // The foreign file gets an entry with the same user SID as the root, while the kept file
        // has no entry at all.
        fileSystem.Entries[foreign] = new ProtectedEntry(false, false, "S-1-5-21-1-2-3-1001", false);

        var report = new DataFolderGuard(fileSystem).Prepare(paths);

        // The 3 matches the three entries the test expects gone: Planted, notes.txt and
        // evil.conf.dpapi.
        Assert.Equal(new DataFolderReport(false, true, 3), report);
        Assert.True(File.Exists(kept));
        Assert.True(File.Exists(paths.PlainPolicyFile));
        Assert.False(File.Exists(foreign));
        Assert.False(Directory.Exists(Path.Combine(paths.Root, "Planted")));
        Assert.False(File.Exists(Path.Combine(paths.Root, "notes.txt")));
        // Resets records the paths whose protection was reset, and the root must be among them.
        Assert.Contains(paths.Root, fileSystem.Resets);
    }

    [Fact]
    public void ARootThatIsALinkIsRemovedAndRebuilt()
    {
        var paths = Paths();
        Directory.CreateDirectory(Path.Combine(paths.Root, "Elsewhere"));
        var fileSystem = new PlainFileSystem();
        // The root is registered as owned by SystemSid, so it is the other flags, a link according
        // to the test's name, that cause the rebuild.
        fileSystem.Entries[paths.Root] = new ProtectedEntry(true, true, PlainFileSystem.SystemSid, true);

        var report = new DataFolderGuard(fileSystem).Prepare(paths);

        Assert.Equal(new DataFolderReport(false, true, 1), report);
        // What was under the root is gone and the subfolders were created again.
        Assert.False(Directory.Exists(Path.Combine(paths.Root, "Elsewhere")));
        Assert.True(Directory.Exists(paths.Tunnels));
    }

    /// <summary>
    /// Every test builds its paths from this profile rooted in its own temporary folder.
    /// </summary>
    private WindowsDataPaths Paths()
        => new(new VendorProfile("ZalvaRa Test", "ZalvaRaTest", "ZalvaRaTunnel$", "ZalvaRa.Test", "ZalvaRaTest"), _folder);
}
