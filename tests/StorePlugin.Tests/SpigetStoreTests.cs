/*
 * Exercises the SpiGet store end to end against the local catalogue server that Apis starts. It
 * covers category listing, paging, search, installing jars and zips, failed installs, paid
 * entries, disabling, uninstalling and updating. Each test starts from a fresh instance and a
 * freshly copied catalogue, so edits made with Apis.Publish affect only the test that makes them.
 * Installed state is checked on disk through TestHost.Files, in the record read by
 * TestHost.Installed, and again through the web API.
 */
using ModuleShared;
using StorePlugin.Stores;

namespace StorePlugin.Tests;

public class SpigetStoreTests
{
    private const string Store = "SpigetStore";

    [Fact]
    public async Task CategoriesPutPopularAndInstalledFirstWithIconHints()
    {
        var categories = (await TestHost.Create().Api.GetStoreCategories(Store)).ToList();

        // The two built-in categories come ahead of the catalogue ones. The last catalogue
        // category has no icon hint and gets an empty string rather than null.
        Assert.Equal(["__POPULAR__", "__INSTALLED__", "4", "10", "15", "17"], categories.Select(c => c.Id));
        Assert.Equal(["trophy", "hard_drive_2", "faucet", "chat", "construction", ""], categories.Select(c => c.IconName));
    }

    [Fact]
    public async Task EntriesArePagedForPopularAndForACategory()
    {
        var api = TestHost.Create().Api;

        // Page index 1 with size 2 over six popular entries returns the third and fourth entries
        // and 3 pages in total.
        var popular = await api.GetStoreEntriesForCategory(Store, "__POPULAR__", 1, 2);
        Assert.Equal(["PartyGames", "ChatGuard"], popular.Records.Select(e => e.Name));
        Assert.Equal((6, 1, 2, 3), (popular.TotalCount, popular.PageIndex, popular.PageSize, popular.TotalPages));

        // Default paging returns the first page. Version is the numeric version id as a string,
        // the same id that Publish edits in the update tests.
        var chat = await api.GetStoreEntriesForCategory(Store, "10");
        Assert.Equal(["1001", "1002"], chat.Records.Select(e => e.Id));
        var entry = chat.Records.First();
        Assert.Equal(("5001", "Quill", 43008L), (entry.Version, entry.AuthorName, entry.SizeBytes));
        // The download path is resources/{id}/download under ServerBaseURI.
        Assert.Equal(SpigetStore.ServerBaseURI + "resources/1001/download", entry.DownloadUrl);
        Assert.Equal("https://spigotmc.org/data/resource_icons/1/1001.jpg", entry.IconUrl);

        // An unknown category gives the shared Empty page rather than an error.
        Assert.Same(PagedRecords<IStoreEntry>.Empty, await api.GetStoreEntriesForCategory(Store, "99"));
    }

    [Fact]
    public async Task SearchMatchesNameAndTagAndAnEmptyQueryGivesAnEmptyPage()
    {
        var api = TestHost.Create().Api;

        // Matching ignores case on the name, and also matches tags: JoinScripts is found by
        // "skript", which is not in its name.
        Assert.Equal(["ChatFormatter", "ChatGuard"], (await api.SearchStore(Store, "chat")).Records.Select(e => e.Name));
        Assert.Equal(["JoinScripts"], (await api.SearchStore(Store, "skript")).Records.Select(e => e.Name));
        // A query of only whitespace counts as empty.
        Assert.Same(PagedRecords<IStoreEntry>.Empty, await api.SearchStore(Store, " "));
    }

    [Fact]
    public async Task InstallingAJarPutsItInPluginsAndRecordsIt()
    {
        var host = TestHost.Create();

        var task = await host.Install(Store, "1001");

        Assert.Equal(TaskState.Success, task.State);
        // The jar is saved directly in plugins as Name.Id.jar, and the record keeps that relative
        // name, which later disable and uninstall calls use.
        Assert.Equal(["ChatFormatter.1001.jar"], host.Files("plugins"));
        var item = host.Installed(Store, "1001")!;
        Assert.Equal("5001", item.InstalledVersion);
        Assert.Equal(["ChatFormatter.1001.jar"], item.EntryInstalledFiles);
        var entry = (await host.Api.GetStoreEntry(Store, "1001"))!;
        Assert.True(entry.IsInstalled);
        Assert.Equal("5001", entry.InstalledVersion);
        Assert.Equal(["1001"], (await host.Api.GetStoreEntriesForCategory(Store, "__INSTALLED__")).Records.Select(e => e.Id));
        Assert.True((await host.Api.SearchStore(Store, "ChatFormatter")).Records.Single().IsInstalled);
    }

    [Fact]
    public async Task AJarWhoseNameHasASlashIsStillOneFileInPlugins()
    {
        var host = TestHost.Create();
        // A slash in the name becomes an underscore, so the jar does not land in a subfolder.
        Apis.Publish("\"name\": \"ChatGuard\"", "\"name\": \"Chat/Guard\"");

        var task = await host.Install(Store, "1002");

        Assert.Equal(TaskState.Success, task.State);
        Assert.Equal(["Chat_Guard.1002.jar"], host.Files("plugins"));
        Assert.Equal(["Chat_Guard.1002.jar"], host.Installed(Store, "1002")!.EntryInstalledFiles);
    }

    [Fact]
    public async Task InstallingAZipExtractsItAndRecordsEveryFile()
    {
        var host = TestHost.Create();

        await host.Install(Store, "1003");

        // A zip is extracted under plugins with its folders kept. The record keeps archive order,
        // while Files sorts, so only one side needs Order().
        string[] files = ["WorldTools.jar", Path.Combine("WorldTools", "config.yml")];
        Assert.Equal(files.Order(), host.Files("plugins"));
        Assert.Equal(files, host.Installed(Store, "1003")!.EntryInstalledFiles);
    }

    /// <summary>
    /// Three kinds of failure: a download that fails (1004 is the premium entry), a .sk file whose
    /// type is refused, and an id absent from the catalogue.
    /// </summary>
    [Theory]
    [InlineData("1004", "Failed to install ProShops: Failed to download ProShops")]
    [InlineData("1006", "Failed to install entry JoinScripts - file extension (.sk) is not a supported type.")]
    [InlineData("404", "No such entry with id 404")]
    public async Task InstallFailuresGiveAReason(string id, string reason)
    {
        var host = TestHost.Create();
        // Lists temp files that start with the id before and after the install, to check that a
        // failed install leaves no downloaded file behind.
        string[] TempFiles() => [.. Directory.GetFiles(Path.GetTempPath(), $"{id}-*").Order()];
        var tempFiles = TempFiles();

        var task = await host.Install(Store, id);

        Assert.Equal((TaskState.Failed, reason), (task.State, task.Reason));
        Assert.Empty(host.Files("plugins"));
        Assert.Null(host.Installed(Store, id));
        Assert.Equal(tempFiles, TempFiles());
    }

    [Fact]
    public async Task PremiumEntriesSayWhatTheyCost()
    {
        var api = TestHost.Create().Api;
        var entry = (await api.GetStoreEntry(Store, "1004"))!;

        // A paid entry needs a manual install, and its price and currency come from the catalogue.
        Assert.True(entry.RequiresPayment && entry.RequiresManualInstall);
        Assert.Equal((9.99M, "USD"), (entry.PaymentAmount, entry.PaymentCurrency));
        Assert.Null(await api.GetStoreEntry(Store, "404"));
    }

    [Fact]
    public async Task DisablingMovesEveryFileToPluginsDisabledAndBack()
    {
        var host = TestHost.Create();
        await host.Install(Store, "1003");

        // Called by name through the host with key=value strings, which tests argument binding;
        // this path returns null. Both extracted files move, because disabling covers every
        // recorded file.
        Assert.Null(await host.Host.CallAsync("SetStoreEntryDisabled", $"StoreName={Store}", "EntryId=1003", "Disabled=true"));
        Assert.Empty(host.Files("plugins"));
        Assert.Equal(2, host.Files("plugins.disabled").Count());
        Assert.True(host.Installed(Store, "1003")!.Disabled);
        Assert.True((await host.Api.GetStoreEntry(Store, "1003"))!.Disabled);

        await host.Api.SetStoreEntryDisabled(Store, "1003", false);
        Assert.Equal(2, host.Files("plugins").Count());
        Assert.Empty(host.Files("plugins.disabled"));
    }

    [Fact]
    public async Task UninstallingRemovesTheFilesEvenWhenDisabled()
    {
        var host = TestHost.Create();
        await host.Install(Store, "1001");
        // Disabling first puts the jar in plugins.disabled, so uninstall has to remove it from
        // there.
        await host.Api.SetStoreEntryDisabled(Store, "1001", true);

        Assert.True((await host.Api.UninstallStoreEntry(Store, "1001")).Status);

        Assert.Empty(host.Files("plugins.disabled"));
        Assert.Null(host.Installed(Store, "1001"));
        Assert.False((await host.Api.GetStoreEntry(Store, "1001"))!.IsInstalled);
    }

    [Fact]
    public async Task UpdatingReplacesTheFileWithTheNewerVersion()
    {
        var host = TestHost.Create();
        await host.Install(Store, "1001");
        // Raising the version id in the catalogue makes 5101 newer than the recorded 5001, which
        // sets UpdateAvailable.
        Apis.Publish("\"id\": 5001", "\"id\": 5101");
        Assert.True((await host.Api.GetStoreEntry(Store, "1001"))!.UpdateAvailable);

        var task = await host.Run(host.Api.UpdateStoreEntry(Store, "1001"));

        Assert.True(task.Status);
        Assert.Equal("5101", host.Installed(Store, "1001")!.InstalledVersion);
        // The same file name is reused, so the old jar is replaced and no second copy is left.
        Assert.Equal(["ChatFormatter.1001.jar"], host.Files("plugins"));
    }
}
