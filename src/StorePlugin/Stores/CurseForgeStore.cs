/*
 * Registers a CurseForge store with its name, description, logo, brand colors and capability
 * flags, and reports Unavailable as true. Every catalogue and entry operation it overrides throws
 * NotImplementedException, so only its properties return values.
 */
using ModuleShared;

namespace StorePlugin.Stores;

internal class CurseForgeStore : StoreBase
{
    /// <summary>
    /// The class keeps no state; the constructor only forwards its services to StoreBase.
    /// </summary>
    public CurseForgeStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore) : base(app, tasks, datastore)
    {
    }

    public override string Name => "CurseForge";
    public override string Description => "A popular platform for Minecraft mods, addons, and resource packs.";
    /// <summary>
    /// AmpThemesStore uses a site-relative logo path, but this logo is an absolute remote image
    /// URL, so displaying it needs network access to that host.
    /// </summary>
    public override string LogoUrl => "https://media.forgecdn.net/carousel-logo-images/carousel-logo_c6566bfa-b928-4129-9763-5e390a892524.webp";
    public override string BrandColor1 => "#f16436";
    public override string BrandColor2 => "#000";
    public override string BrandColor3 => "#fff";

    public override bool CanInstall => true;
    public override bool CanUninstall => true;
    public override bool CanUpdate => true;
    public override bool CanEnableDisable => false;

    /// <summary>
    /// Returns true, unlike AmpThemesStore, which returns false.
    /// </summary>
    public override bool Unavailable => true;

    public override Task<ActionResult> DeleteEntry(string id)
    {
        throw new NotImplementedException();
    }

    public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50)
    {
        throw new NotImplementedException();
    }

    public override Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, int page = 0, int pageSize = 50)
    {
        throw new NotImplementedException();
    }

    public override Task<IStoreEntry?> GetEntry(string id)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Besides the members AmpThemesStore overrides, this store also overrides GetInstalledEntries,
    /// GetUpdates, SetEntryAutoUpdate and UpdateEntry.
    /// </summary>
    public override Task<PagedRecords<IStoreEntry>> GetInstalledEntries(int page = 0, int pageSize = 50)
    {
        throw new NotImplementedException();
    }

    public override Task<PagedRecords<IStoreEntry>> GetUpdates(int page = 0, int pageSize = 50)
    {
        throw new NotImplementedException();
    }

    public override Task<RunningTask?> InstallEntry(string id)
    {
        throw new NotImplementedException();
    }

    public override Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50)
    {
        throw new NotImplementedException();
    }

    public override Task SetEntryAutoUpdate(string id, bool autoUpdate)
    {
        throw new NotImplementedException();
    }

    public override Task SetEntryDisabled(string id, bool disabled)
    {
        throw new NotImplementedException();
    }

    public override Task<RunningTask?> UpdateEntry(string id)
    {
        throw new NotImplementedException();
    }
}
