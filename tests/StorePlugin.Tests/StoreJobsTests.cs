/*
 * Checks behaviour shared by the SpiGet and Hangar stores through the same web methods. It covers
 * the auto-update flag surviving a restart, refusing actions on entries with no install record,
 * refusing to delete a recorded path outside plugins, bulk updates across stores and across pages,
 * and the order of store events during install and update.
 */
using ModuleShared;
using StorePlugin;

namespace StorePlugin.Tests;

// Jobs whose rules StoreBase and WebMethods hold for every store.
public class StoreJobsTests
{
    [Theory]
    [InlineData("SpigetStore", "1001")]
    [InlineData("PaperHangarStore", "LandClaim")]
    public async Task AutoUpdateFlagIsStored(string store, string id)
    {
        var host = TestHost.Create();
        await host.Install(store, id);

        await host.Api.SetStoreEntryAutoUpdate(store, id, true);

        Assert.True(host.Installed(store, id)!.AutoUpdate);
        // Restart opens the same folder again, so the flag can only come from the saved record.
        Assert.True((await host.Restart().Api.GetStoreEntry(store, id))!.AutoUpdate);
    }

    [Theory]
    [InlineData("SpigetStore")]
    [InlineData("PaperHangarStore")]
    public async Task EntriesThatAreNotInstalledAreRefused(string store)
    {
        var api = TestHost.Create().Api;
        const string reason = "Entry 1002 is not installed.";

        Assert.Equal(reason, (await api.UninstallStoreEntry(store, "1002")).Reason);
        // These two methods are typed as returning Task, so they are cast to reach the
        // ActionResult and its reason.
        Assert.Equal(reason, (await (Task<ActionResult>)api.SetStoreEntryDisabled(store, "1002", true)).Reason);
        Assert.Equal(reason, (await (Task<ActionResult>)api.SetStoreEntryAutoUpdate(store, "1002", true)).Reason);
        Assert.Equal(reason, (await api.UpdateStoreEntry(store, "1002")).Reason);
    }

    [Theory]
    [InlineData("SpigetStore")]
    [InlineData("PaperHangarStore")]
    public async Task UninstallRefusesARecordedFileOutsideThePluginsFolder(string store)
    {
        var host = TestHost.Create();
        File.WriteAllText(Path.Combine(host.Dir, "server.properties"), "motd=hi");
        // A record whose path climbs out of plugins with "..". Uninstall must refuse it, leave the
        // file in place and keep the record.
        host.Data.Add(new InstalledItem { StoreName = store, EntryId = "x", EntryInstalledFiles = [Path.Combine("..", "server.properties")] });

        var result = await host.Api.UninstallStoreEntry(store, "x");

        Assert.Equal($"File {Path.Combine("..", "server.properties")} is not in the plugins directory.", result.Reason);
        Assert.True(File.Exists(Path.Combine(host.Dir, "server.properties")));
        Assert.NotNull(host.Installed(store, "x"));
    }

    [Fact]
    public async Task UpdateEverythingUpdatesEveryStore()
    {
        var host = TestHost.Create();
        await host.Install("SpigetStore", "1001");
        await host.Install("PaperHangarStore", "LandClaim");
        Apis.Publish("\"id\": 5001", "\"id\": 5101");
        Apis.Publish("\"versions\": [\"1.4.0\"]", "\"versions\": [\"1.4.0\", \"1.5.0\"]");

        var task = await host.Restart().Host.CallAsync("UpdateEverything");

        // The host returns the task as object, so it is cast to RunningTask to read its state.
        Assert.Equal(TaskState.Success, ((RunningTask)task!).State);
        Assert.Equal("5101", host.Installed("SpigetStore", "1001")!.InstalledVersion);
        Assert.Equal("1.5.0", host.Installed("PaperHangarStore", "LandClaim")!.InstalledVersion);
        Assert.Equal(["ChatFormatter.1001.jar", "LandClaim-1.5.0.jar"], host.Files("plugins"));
    }

    [Theory]
    [InlineData("SpigetStore", "1001", "\"id\": 5001", "\"id\": 5101")]
    [InlineData("PaperHangarStore", "LandClaim", "\"versions\": [\"1.4.0\"]", "\"versions\": [\"1.4.0\", \"1.5.0\"]")]
    public async Task InstallAndUpdateRaiseEachEventOnceFromTheStore(string storeName, string id, string from, string to)
    {
        var host = TestHost.Create();
        var store = host.Host.Plugin.GetStores().Single(s => s.Id == storeName);
        List<string> events = [];
        // The list is locked because handlers may run on other threads. Events from any other
        // sender are tagged, so the expected list also proves each one came from the store itself.
        void Log(object? sender, string name) { lock (events) events.Add(sender == store ? name : $"{name} from {sender}"); }
        store.BeforeInstallEntry += (sender, e) => Log(sender, "BeforeInstall");
        store.AfterInstallEntry += (sender, e) => Log(sender, "AfterInstall");
        store.AfterUninstallEntry += (sender, e) => Log(sender, "AfterUninstall");

        await host.Install(storeName, id);
        Apis.Publish(from, to);
        await host.Run(host.Api.UpdateStoreEntry(storeName, id));

        // An update shows up as an uninstall followed by a new install, and each event fires
        // exactly once.
        Assert.Equal(["BeforeInstall", "AfterInstall", "AfterUninstall", "BeforeInstall", "AfterInstall"], events);
    }

    [Fact]
    public async Task UpdatingAllEntriesUpdatesMoreThanOnePage()
    {
        var host = TestHost.Create();
        string[] ids = Enumerable.Range(1, 51).Select(i => $"Plugin{i}").ToArray();
        // Inserts 51 projects, each offering versions 1.0 and 1.1, at the front of the Hangar
        // project list.
        Apis.Publish("\"projects\": [", "\"projects\": [" + string.Concat(ids.Select(id =>
            $"{{ \"id\": \"{id}\", \"name\": \"{id}\", \"author\": \"a\", \"category\": \"misc\", \"stats\": {{ \"downloads\": 1, \"stars\": 1 }}, \"versions\": [\"1.0\", \"1.1\"] }},")));
        foreach (string id in ids)
            host.Data.Add(new InstalledItem { StoreName = "PaperHangarStore", EntryId = id, InstalledVersion = "1.0", EntryInstalledFiles = [] });

        // With 51 installed and 50 per page, page 1 holds a single entry, so the update has to go
        // past the first page.
        Assert.Single((await host.Api.GetStoreEntriesForCategory("PaperHangarStore", "__INSTALLED__", 1, 50)).Records);
        await host.Run(host.Api.UpdateStoreEntries("PaperHangarStore"));

        Assert.Equal(51, host.Files("plugins").Count());
        Assert.All(ids, id => Assert.Equal("1.1", host.Installed("PaperHangarStore", id)!.InstalledVersion));
    }

    [Fact]
    public async Task ScheduledUpdateWithNothingNewerSaysSo()
    {
        var host = TestHost.Create();
        await host.Install("SpigetStore", "1001");

        // The scheduled job still ends in Success when nothing is newer. A direct update then
        // reports "No updates available." and the version stays 5001.
        var task = (RunningTask)(await host.Host.CallAsync("InstallAllUpdates"))!;

        Assert.Equal(TaskState.Success, task.State);
        Assert.Equal("No updates available.", (await host.Run(host.Api.UpdateStoreEntries("SpigetStore"))).Reason);
        Assert.Equal("5001", host.Installed("SpigetStore", "1001")!.InstalledVersion);
    }
}
