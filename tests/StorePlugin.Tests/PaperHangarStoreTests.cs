using ModuleShared;

namespace StorePlugin.Tests;

public class PaperHangarStoreTests
{
    private const string Store = "PaperHangarStore";

    [Fact]
    public async Task CategoriesAreTheFixedList()
    {
        var categories = (await TestHost.Create().Api.GetStoreCategories(Store)).ToList();

        // Twelve categories in all: the two pseudo-categories for popular and installed entries
        // come first, then Hangar category ids such as admin_tools.
        Assert.Equal(12, categories.Count);
        Assert.Equal(["__POPULAR__", "__INSTALLED__", "admin_tools"], categories.Take(3).Select(c => c.Id));
    }

    [Fact]
    public async Task EntriesAndSearchCarryTheNewestVersion()
    {
        var api = TestHost.Create().Api;
        await api.GetStoreEntry(Store, "ChatTools"); // shown before, so it is ready first

        var popular = await api.GetStoreEntriesForCategory(Store, "__POPULAR__", 1, 2);
        Assert.Equal(["ChatBubbles", "ChatTools"], popular.Records.Select(e => e.Id));
        // The page echoes the requested index 1 and size 2, while TotalCount counts all 4 popular
        // projects, not just the 2 on this page.
        Assert.Equal((4, 1, 2), (popular.TotalCount, popular.PageIndex, popular.PageSize));

        var chat = await api.GetStoreEntriesForCategory(Store, "chat");
        Assert.Equal(["ChatTools", "ChatBubbles"], chat.Records.Select(e => e.Id));
        // The listed version is the newest one, 2.1.0, which is also what an entry found by search
        // carries.
        Assert.Equal("2.1.0", chat.Records.Single(e => e.Id == "ChatBubbles").Version);

        Assert.Equal(["LandClaim"], (await api.SearchStore(Store, "land")).Records.Select(e => e.Id));
    }

    [Fact]
    public async Task InstalledEntryStaysInstalledAfterARestart()
    {
        var host = TestHost.Create();

        // Install yields the finished task; Completed means the download and the record both went
        // through.
        Assert.Equal(TaskState.Completed, (await host.Install(Store, "LandClaim")).State);

        Assert.Equal(["LandClaim-1.4.0.jar"], host.Files("plugins"));
        Assert.Equal(["LandClaim-1.4.0.jar"], host.Installed(Store, "LandClaim")!.EntryInstalledFiles);
        var restarted = host.Restart();
        // The entry is read from the restarted host, so its installed flag and version must have
        // been kept past the restart rather than held by the first API.
        var entry = (await restarted.Api.GetStoreEntry(Store, "LandClaim"))!;
        Assert.True(entry.IsInstalled);
        Assert.Equal("1.4.0", entry.InstalledVersion);
        Assert.True((await restarted.Api.GetStoreEntriesForCategory(Store, "__INSTALLED__")).Records.Single().IsInstalled);
    }

    [Fact]
    public async Task UnknownEntriesCanNotBeShownOrInstalled()
    {
        var host = TestHost.Create();

        Assert.Null(await host.Api.GetStoreEntry(Store, "Nothing"));
        // An unknown id gives a failed task whose reason names the id, not an exception.
        Assert.Equal("No such entry with id Nothing", (await host.Install(Store, "Nothing")).Reason);
    }

    [Fact]
    public async Task DisablingMovesTheFileAndBack()
    {
        var host = TestHost.Create();
        await host.Install(Store, "ChatTools");

        await host.Api.SetStoreEntryDisabled(Store, "ChatTools", true);
        // Disabling moves the jar into plugins.disabled and leaves plugins empty; enabling moves
        // it back and clears the record's Disabled flag.
        Assert.Equal(["ChatTools-0.9.1.jar"], host.Files("plugins.disabled"));
        Assert.Empty(host.Files("plugins"));

        await host.Api.SetStoreEntryDisabled(Store, "ChatTools", false);
        Assert.Equal(["ChatTools-0.9.1.jar"], host.Files("plugins"));
        Assert.False(host.Installed(Store, "ChatTools")!.Disabled);
    }

    [Fact]
    public async Task UninstallingRemovesFileAndRecord()
    {
        var host = TestHost.Create();
        await host.Install(Store, "ChatTools");

        Assert.True((await host.Api.UninstallStoreEntry(Store, "ChatTools")).Status);

        Assert.Empty(host.Files("plugins"));
        // Uninstalling deletes both the jar and the saved record.
        Assert.Null(host.Installed(Store, "ChatTools"));
    }

    [Fact]
    public async Task UpdatingAllEntriesOfTheStoreInstallsTheNewerVersion()
    {
        var host = TestHost.Create();
        await host.Install(Store, "LandClaim");
        await host.Install(Store, "ChatTools");
        // Adds 1.5.0 after 1.4.0 in the catalogue's version list, which only LandClaim has, so
        // only LandClaim gets a newer version.
        Apis.Publish("\"versions\": [\"1.4.0\"]", "\"versions\": [\"1.4.0\", \"1.5.0\"]");

        var restarted = host.Restart();
        // Run waits for the task returned by UpdateStoreEntries, so the assertions see its final
        // state and the files on disk.
        var task = await restarted.Run(restarted.Api.UpdateStoreEntries(Store));

        Assert.True(task.Status);
        // ChatTools has nothing newer and stays at 0.9.1, while LandClaim's 1.4.0 jar is replaced
        // by 1.5.0 and not kept beside it.
        Assert.Equal(["ChatTools-0.9.1.jar", "LandClaim-1.5.0.jar"], host.Files("plugins"));
        Assert.Equal("1.5.0", host.Installed(Store, "LandClaim")!.InstalledVersion);
    }
}
