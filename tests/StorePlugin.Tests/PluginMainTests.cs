/*
 * Checks how the plug-in picks its stores for each application type and settings file, how a store
 * made elsewhere is registered into the shared repository, and how PagedRecords slices a list into
 * pages. Each test builds a fresh instance through TestHost.Create. The settings JSON passed there
 * is written to StorePlugin.json before the plug-in starts, so it decides which stores
 * GetAvailableStores returns.
 */
using ModuleShared;
using StorePlugin.Stores;

namespace StorePlugin.Tests;

public class PluginMainTests
{
    [Fact]
    public void MinecraftAppGetsTheMinecraftStoresWithTheirInfo()
    {
        // For this app type the list is fixed: AmpThemesStore, although named in ActiveStores,
        // does not appear in the exact list checked below.
        var stores = TestHost.Create("MinecraftApp", """{ "Stores": { "ActiveStores": ["AmpThemesStore"] } }""").Api.GetAvailableStores().ToList();

        Assert.Equal(["SpigetStore", "ModrinthStore", "PaperHangarStore", "CurseForgeStore"], stores.Select(s => s.Id));
        Assert.Equal(["SpiGet", "Modrinth", "Hangar", "CurseForge"], stores.Select(s => s.Name));
        // Unavailable and CanEnableDisable are opposite for every store here: Modrinth and
        // CurseForge are unavailable and are also the two that cannot be toggled.
        Assert.Equal([false, true, false, true], stores.Select(s => s.Unavailable));
        Assert.Equal([true, false, true, false], stores.Select(s => s.CanEnableDisable));
        Assert.Equal("#FEA501", stores[0].BrandColor1);
    }

    [Fact]
    public void OtherAppGetsTheStoresNamedInItsSettings()
    {
        // Settings names are mapped to store ids, with "None" dropped and list order kept, so
        // Minecraft_Hangar first gives PaperHangarStore first.
        var host = TestHost.Create("GenericApp", """{ "Stores": { "ActiveStores": ["Minecraft_Hangar", "None", "Minecraft_SpiGet"] } }""");

        Assert.Equal(["PaperHangarStore", "SpigetStore"], host.Api.GetAvailableStores().Select(s => s.Id));
        Assert.True(host.Host.Plugin.HasFrontendContent);
        // With no settings file, GenericApp has no active store and the frontend flag is false.
        Assert.False(TestHost.Create("GenericApp").Host.Plugin.HasFrontendContent);
    }

    /// <summary>
    /// A store built outside the plug-in. Only its listing fields and GetCategories return values;
    /// every other action throws NotSupportedException, so a test that reached one would fail.
    /// </summary>
    public class OtherStore() : StoreBase(new ApplicationWrapper(""), new HostTasksManager(), null!)
    {
        public override string Name => "Other";
        public override string Description => "Another plug-in's store";
        public override string LogoUrl => "";
        public override string BrandColor1 => "#000";
        public override string BrandColor2 => "#000";
        public override string BrandColor3 => "#000";
        public override bool Unavailable => false;
        public override bool CanInstall => false;
        public override bool CanUninstall => false;
        public override bool CanUpdate => false;
        public override bool CanEnableDisable => false;
        public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50) =>
            Task.FromResult<IEnumerable<IStoreCategory>>([new StoreCategory("Everything", "all", "apps")]);
        public override Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, int page = 0, int pageSize = 50) => throw new NotSupportedException();
        public override Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50) => throw new NotSupportedException();
        public override Task<IStoreEntry> GetEntry(string id) => throw new NotSupportedException();
        public override Task<RunningTask> InstallEntry(string id) => throw new NotSupportedException();
        public override Task<ActionResult> DeleteEntry(string id) => throw new NotSupportedException();
        public override Task SetEntryDisabled(string id, bool disabled) => throw new NotSupportedException();
    }

    /// <summary>
    /// The three registration forms, an instance, a Type and the generic overload, must each give
    /// the same single reachable store.
    /// </summary>
    public static TheoryData<Action<IStoreRepository>> Registrations => new()
    {
        repository => repository.RegisterStore(new OtherStore()),
        repository => repository.RegisterStore(typeof(OtherStore)),
        repository => repository.RegisterStore<OtherStore>(),
    };

    [Theory]
    [MemberData(nameof(Registrations))]
    public async Task AnotherPluginsStoreIsReachableByItsId(Action<IStoreRepository> register)
    {
        var host = TestHost.Create("GenericApp");
        // The repository is taken from the host's features, the way another plug-in would reach
        // it.
        var repository = host.Host.Features.GetFeature<IStoreRepository>()!;

        register(repository);

        // The id is the class name, OtherStore, even though Name is "Other".
        Assert.Equal(["OtherStore"], host.Api.GetAvailableStores().Select(s => s.Id));
        Assert.Equal("all", Assert.Single(await host.Api.GetStoreCategories("OtherStore")).Id);
        // GenericApp without settings starts with no stores, so exactly one store after
        // registering shows the registration added one entry.
        Assert.Single(repository.GetStores());
    }

    [Fact]
    public void RegisteringATypeThatIsNotAStoreIsRefused()
    {
        var repository = TestHost.Create("GenericApp").Host.Features.GetFeature<IStoreRepository>()!;

        // A Type that is not a store is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => repository.RegisterStore(typeof(string)));
    }

    [Fact]
    public void PagedRecordsCutPagesAndRefuseOutOfRangeOnes()
    {
        int[] records = [1, 2, 3, 4, 5];

        // From(records, pageSize, pageIndex) with a zero-based index: size 2 and index 1 skip two
        // records and take [3, 4]; TotalPages is 5 / 2 rounded up, which is 3.
        var middle = PagedRecords<int>.From(records, 2, 1);
        Assert.Equal([3, 4], middle.Records);
        Assert.Equal((5, 3, 1), (middle.TotalCount, middle.TotalPages, middle.PageIndex));
        Assert.True(middle.HasNextPage && middle.HasPreviousPage);

        var last = PagedRecords<int>.From(records, 2, 2);
        Assert.Equal([5], last.Records);
        Assert.False(last.HasNextPage);

        // Index 3 is past the last page (0 to 2); a size of 0, a negative index and an empty list
        // are also out of range, and each returns the shared Empty instance, not a new page.
        Assert.Same(PagedRecords<int>.Empty, PagedRecords<int>.From(records, 2, 3));
        Assert.Same(PagedRecords<int>.Empty, PagedRecords<int>.From(records, 0, 0));
        Assert.Same(PagedRecords<int>.Empty, PagedRecords<int>.From(records, 2, -1));
        Assert.Same(PagedRecords<int>.Empty, PagedRecords<int>.From([], 2, 0));
        // Without a page size the whole list is one page, so PageSize equals the count, 5.
        Assert.Equal(5, PagedRecords<int>.From(records).PageSize);
        Assert.Equal(0, PagedRecords<int>.Empty.TotalPages);
    }
}
