/*
 * Registers a Modrinth store with the same shape as CurseForgeStore: descriptive text, an inline
 * logo, brand colors and capability flags, with Unavailable set to true. Every operation override
 * throws NotImplementedException, including the installed-entry, update and auto-update ones. The
 * constructor only forwards its services to StoreBase, and the class keeps no state of its own.
 */
using ModuleShared;

namespace StorePlugin.Stores;

internal class ModrinthStore : StoreBase
{
    public ModrinthStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore) : base(app, tasks, datastore)
    {
    }

    public override string Name => "Modrinth";
    public override string Description => "A community-driven platform for Minecraft mods and resource packs.";
    /// <summary>
    /// The logo is an inline SVG data URI with percent-encoded markup, so it renders without
    /// fetching anything. Any edit must keep # encoded as %23, because a raw # would start a URL
    /// fragment and cut the image short. The literal is verbatim, so a double quote inside it would
    /// have to be doubled.
    /// </summary>
    public override string LogoUrl => @"data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' width='512' height='514' viewBox='0 0 512 514' class='modrinth-icon text-brand' data-v-e2ec24a7=''%3E%3Cpath fill='%231bd96a' fill-rule='evenodd' d='M503.16 323.56c11.39-42.09 12.16-87.65.04-132.8C466.57 54.23 326.04-26.8 189.33 9.78 83.81 38.02 11.39 128.07.69 230.47h43.3c10.3-83.14 69.75-155.74 155.76-178.76 106.3-28.45 215.38 28.96 253.42 129.67l-42.14 11.27c-19.39-46.85-58.46-81.2-104.73-95.83l-7.74 43.84c36.53 13.47 66.16 43.84 77 84.25 15.8 58.89-13.62 119.23-67 144.26l11.53 42.99c70.16-28.950 112.31-101.86 102.34-177.02l41.98-11.23a210.2 210.2 0 0 1-3.86 84.16z' clip-rule='evenodd'%3E%3C/path%3E%3Cpath fill='%231bd96a' d='M321.99 504.22C185.27 540.8 44.75 459.77 8.11 323.24A257.6 257.6 0 0 1 0 275.46h43.27c1.09 11.91 3.2 23.89 6.41 35.83 3.36 12.51 7.77 24.46 13.11 35.78l38.59-23.15c-3.25-7.5-5.990-15.32-8.17-23.45-24.04-89.6 29.2-181.7 118.92-205.71 17-4.55 34.1-6.32 50.8-5.61L255.19 133c-10.46.05-21.08 1.42-31.66 4.25-66.22 17.73-105.52 85.7-87.78 151.84 1.1 4.07 2.38 8.04 3.84 11.9l49.35-29.61-14.87-39.43 46.6-47.87 58.9-12.69 17.05 20.99-27.15 27.5-23.68 7.45-16.92 17.39 8.29 23.07s16.79 17.84 16.82 17.85l23.72-6.31 16.88-18.54 36.86-11.67 10.98 24.7-38.03 46.63-63.73 20.18-28.58-31.82-49.82 29.89c25.54 29.08 63.94 45.23 103.75 41.86l11.53 42.99c-59.41 7.86-117.44-16.73-153.49-61.91l-38.41 23.04c50.61 66.49 138.2 99.43 223.97 76.48 61.74-16.52 109.79-58.6 135.81-111.78l42.64 15.5c-30.89 66.28-89.84 118.94-166.07 139.34'%3E%3C/path%3E%3C/svg%3E";
    /// <summary>
    /// Same color as the fill used inside the logo SVG, which is written there as %231bd96a.
    /// </summary>
    public override string BrandColor1 => "#1bd96a";
    public override string BrandColor2 => "#000";
    public override string BrandColor3 => "#fff";
    /// <summary>
    /// The capability flags mirror CurseForgeStore: install, uninstall and update are on, and
    /// enable/disable is off.
    /// </summary>
    public override bool CanInstall => true;
    public override bool CanUninstall => true;
    public override bool CanUpdate => true;
    public override bool CanEnableDisable => false;

    /// <summary>
    /// Returns true, like CurseForgeStore and unlike AmpThemesStore.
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
    /// GetInstalledEntries, GetUpdates, SetEntryAutoUpdate and UpdateEntry are overridden here but
    /// not in AmpThemesStore, and like the rest they throw.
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
