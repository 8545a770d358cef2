/*
 * Declares a Steam Workshop store that reports a name, branding and capability flags but has no
 * working operations. Every listing, lookup, search, install, delete and enable/disable method
 * throws NotImplementedException.
 */
using ModuleShared;
using System.Collections.Concurrent;
using System.IO.Compression;
using File = System.IO.File;

namespace StorePlugin.Stores;

internal class SteamWorkshopStore : StoreBase
{
    public SteamWorkshopStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore) :
        base(app, tasks, datastore)
    {
    }

    public override string Name => "Steam Workshop";
    public override string Description => "User-made content for Steam games, published on the Steam Workshop.";
    public override string LogoUrl => "https://store.steampowered.com/favicon.ico";
    public override string BrandColor1 => "#1b2838";
    public override string BrandColor2 => "#000";
    public override string BrandColor3 => "#fff";

    public override bool CanInstall => true;
    public override bool CanUninstall => true;
    public override bool CanUpdate => true;
    /// <summary>
    /// Enable/disable is reported as unsupported, while install, uninstall and update are reported
    /// as supported.
    /// </summary>
    public override bool CanEnableDisable => false;

    /// <summary>
    /// Unavailable is true here, unlike the Spiget store. A caller that invokes any method below
    /// anyway gets NotImplementedException rather than a failure result.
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

    public override Task<RunningTask?> InstallEntry(string id)
    {
        throw new NotImplementedException();
    }

    public override Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50)
    {
        throw new NotImplementedException();
    }

    public override Task SetEntryDisabled(string id, bool disabled)
    {
        throw new NotImplementedException();
    }
}
