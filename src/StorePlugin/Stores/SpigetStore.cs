/*
 * Implements a plugin store backed by the SpiGet HTTP API. Categories, category listings, search
 * and single-resource lookups are fetched as JSON, deserialized into SpigetCategory or
 * SpigetResource, and wrapped as store entries that pass through PopulateInstallInfo. InstallEntry
 * runs InstallPlugin inside a running task. InstallPlugin downloads the resource to a temp file,
 * then either extracts a .zip or moves a .jar into the plugins directory, and records the
 * resulting file names as an InstalledItem in the datastore. SetEntryDisabled and DeleteEntry work
 * from that recorded file list, moving files between plugins and plugins.disabled or deleting
 * them, so the list and the Disabled flag must match what is on disk.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ModuleShared;
using Newtonsoft.Json;
using File = System.IO.File;
using FileAccess = System.IO.FileAccess;
using HttpClient = System.Net.Http.HttpClient;
using HttpResponseMessage = System.Net.Http.HttpResponseMessage;

namespace StorePlugin.Stores;

internal class SpigetStore : StoreBase
{
    /// <summary>
    /// Read once when the type is initialized and can be overridden by the SPIGET_API_URL
    /// environment variable. Request URLs append paths such as "categories" directly, so an
    /// override needs its trailing slash.
    /// </summary>
    public static readonly string ServerBaseURI = Environment.GetEnvironmentVariable("SPIGET_API_URL") ?? "https://api.spiget.org/v2/";
    public static readonly string ResourceBaseURI = "https://spigotmc.org/";
    /// <summary>
    /// Virtual category ids that GetCategories puts at the head of its list and that
    /// GetEntriesForCategory checks for before it builds any API URL.
    /// </summary>
    private const string PopularMetaCategory = "__POPULAR__";
    private const string InstalledMetaCategory = "__INSTALLED__";
    /// <summary>
    /// Both are resolved under App.BaseDirectory. Recorded files sit in PluginsDir while enabled
    /// and in DisabledPluginsDir while disabled.
    /// </summary>
    private const string PluginsDir = "plugins";
    private const string DisabledPluginsDir = "plugins.disabled";


    /// <summary>
    /// Built with a 15-minute span. GetEntry reads from it and refreshes install info on every hit.
    /// </summary>
    private readonly InMemoryCache<string, SpigetEntry>
        EntryCache = new(TimeSpan.FromMinutes(15)); // Cache plugin info

    // Map spiget categories to symbol names
    private readonly Dictionary<string, string> CategoryIconHints = new()
    {
        { "Bungee - Spigot", "lan" },
        { "Bungee - Proxy", "lan" },
        { "Spigot", "faucet" },
        { "Transportation", "commute" },
        { "Chat", "chat" },
        { "Tools and Utilities", "construction" },
        { "Misc", "apps" },
        { "Libraries / APIs", "data_object" },
    };

    public SpigetStore(IApplicationWrapper app,
        IRunningTasksManager tasks,
        IDataStoreProvider datastore) : base(app, tasks, datastore)
    {
    }

    public override string Name => "SpiGet";
    public override string Description => "For Bukkit/Spigot/Paper/similar plugins. Powered by the SpiGet API which scrapes the Spigot forums for plugins.";
    public override string LogoUrl => "https://spiget.org/img/logo-text-x256.png";
    public override bool CanInstall => true;
    public override bool CanUninstall => true;
    public override bool CanUpdate => true;
    public override bool CanEnableDisable => true;
    public override bool Unavailable => false;
    public override string BrandColor1 => "#FEA501";
    public override string BrandColor2 => "#000";
    public override string BrandColor3 => "#fff";

    public override Task<ActionResult> DeleteEntry(string id)
    {
        // When no installed record matches the id, this returns a failure result without touching
        // the disk.
        InstalledItem? installedItem = FindInstalledItem(id);
        if (installedItem == null)
            return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed.")); // Does not need updating

        // Remove the plugin files
        if (installedItem.EntryInstalledFiles != null)
            foreach (string file in installedItem.EntryInstalledFiles)
            {
                // Each file is looked up in the directory that matches the item's current Disabled
                // flag, which is where SetEntryDisabled moved it.
                string pluginsPath = Path.GetFullPath(Path.Combine(App.BaseDirectory,
                    installedItem.Disabled ? DisabledPluginsDir : PluginsDir));
                // GetFullPath resolves ".." segments, so a recorded name such as "../server.jar"
                // resolves outside pluginsPath and fails the prefix check below. The comparison
                // ignores case only on Windows.
                string filePath = Path.GetFullPath(Path.Combine(pluginsPath, file));

                // Security: Ensure file is inside plugins directory
                if (!filePath.StartsWith(pluginsPath,
                        OperatingSystem.IsWindows()
                            ? StringComparison.OrdinalIgnoreCase
                            : StringComparison.Ordinal))
                    return Task.FromResult(ActionResult.FailureReason($"File {file} is not in the plugins directory."));

                // Files that are already missing are skipped, and the datastore record is still
                // removed.
                if (File.Exists(filePath))
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception e)
                    {
                        // An early return here leaves files deleted in earlier iterations gone
                        // while the datastore record stays in place.
                        return Task.FromResult(ActionResult.FailureReason($"Failed to delete file {file}: {e.Message}"));
                    }
            }

        // Remove from store
        datastore.Delete(installedItem);

        return Task.FromResult(ActionResult.Success);
    }

    public override async Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0,
        int pageSize = 50)
    {
        // Spiget does not provide category icons, so we use a fixed set of icons based on known categories.
        HttpResponseMessage httpResponse = await HttpClient.GetAsync($"{ServerBaseURI}categories");
        // A non-success status returns an empty list instead of throwing.
        if (!httpResponse.IsSuccessStatusCode)
            return [];
        IEnumerable<SpigetCategory>? httpData =
            JsonConvert.DeserializeObject<IEnumerable<SpigetCategory>>(await httpResponse.Content.ReadAsStringAsync());
        // A null body also gives an empty list. After this check, only categories with a blank
        // IconName receive a hint, matched by exact name. Names not in CategoryIconHints keep
        // their blank icon.
        if (httpData is null)
            return [];

        // Set icon names based on known categories
        foreach (SpigetCategory cat in httpData.Where(n => string.IsNullOrWhiteSpace(n.IconName)))
            if (CategoryIconHints.TryGetValue(cat.Name, out string? hint))
                cat.IconName = hint;

        // Convert to StoreCategoryVM
        List<StoreCategoryVM> cats = httpData.Select(StoreCategoryVM.CreateFrom).ToList();

        // Add virtual categories
        cats.Insert(0,
            new StoreCategoryVM
            {
                Name = "Popular Plugins", Description = "Frequently downloaded plugins", IconName = "trophy",
                Id = PopularMetaCategory
            });
        // Popular ends up at index 0 and Installed at index 1, ahead of every category from the
        // API.
        cats.Insert(1,
            new StoreCategoryVM
            {
                Name = "Installed Plugins", Description = "Plugins installed on this server", IconName = "hard_drive_2",
                Id = InstalledMetaCategory
            });

        return cats;
    }

    public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType,
        string categoryId, int page = 0, int pageSize = 50)
    {
        // Certain hidden categories trigger special behavior
        if (categoryId == InstalledMetaCategory)
            return await GetInstalledEntries(page, pageSize);

        // The popular category queries all resources with sort=-downloads, where the leading minus
        // sorts by download count in descending order. Any other id goes into the path as-is. For
        // example, categoryId "4", page 2 and pageSize 50 give
        // {ServerBaseURI}categories/4/resources?page=2&size=50.
        string url = categoryId == PopularMetaCategory
            ? $"{ServerBaseURI}resources?page={page}&size={pageSize}&sort=-downloads"
            : $"{ServerBaseURI}categories/{categoryId}/resources?page={page}&size={pageSize}";

        HttpResponseMessage httpResponse = await HttpClient.GetAsync(url);

        if (!httpResponse.IsSuccessStatusCode)
            return PagedRecords<IStoreEntry>.Empty;

        // Paging totals come from the X-Total, X-Page-Size and X-Page-Index response headers, not
        // from the body. An empty value list falls back to "0".
        int totalCount = int.Parse(httpResponse.Headers.GetValues("X-Total").FirstOrDefault() ?? "0");
        int pageSizeActual = int.Parse(httpResponse.Headers.GetValues("X-Page-Size").FirstOrDefault() ?? "0");
        int pageIdx = int.Parse(httpResponse.Headers.GetValues("X-Page-Index").FirstOrDefault() ?? "0");

        IEnumerable<SpigetResource>? data =
            JsonConvert.DeserializeObject<IEnumerable<SpigetResource>>(
                await httpResponse.Content.ReadAsStringAsync());
        if (data is null)
            return PagedRecords<IStoreEntry>.Empty;
        // Each resource is wrapped and passed through PopulateInstallInfo, the same as on every
        // other path that returns entries.
        List<SpigetEntry> list = data.Select(SpigetEntry.From).ToList();
        list.ForEach(PopulateInstallInfo);

        return new PagedRecords<IStoreEntry>(totalCount, pageIdx, pageSizeActual, list);
    }

    public override async Task<IStoreEntry?> GetEntry(string id)
    {
        // On a cache hit, PopulateInstallInfo runs again on the cached object, because installs,
        // deletes and toggles change the datastore while the entry sits in the cache.
        if (EntryCache.TryGetValue(id, out SpigetEntry entry))
        {
            PopulateInstallInfo(entry);
            return entry;
        }

        string url = $"{ServerBaseURI}resources/{id}";
        HttpResponseMessage httpResponse = await HttpClient.GetAsync(url);
        // A non-success status or a null body returns null, which InstallEntry reports as "No such
        // entry".
        if (!httpResponse.IsSuccessStatusCode)
            return null;

        SpigetResource? data =
            JsonConvert.DeserializeObject<SpigetResource>(await httpResponse.Content.ReadAsStringAsync());
        if (data is null)
            return null;
        SpigetEntry newEntry = new(data);
        PopulateInstallInfo(newEntry);
        return newEntry;
    }

    public override async Task<RunningTask> InstallEntry(string id)
    {
        IStoreEntry? storeEntry = await GetEntry(id);
        // Anything other than a SpigetEntry, including null from GetEntry, is rejected before a
        // task is created.
        if (storeEntry is not SpigetEntry entry)
            return RunningTask.FailureReason($"No such entry with id {id}");

        // IsInstalled is read after GetEntry has populated install info, so installing over an
        // existing item is labelled an update. Both cases run the same InstallPlugin.
        string taskMessage = entry.IsInstalled ? $"Updating {entry.Name}..." : $"Installing {entry.Name}...";

        // Work inside the delegate ends the task as Failed on any exception instead of letting the
        // exception propagate to the caller.
        return RunningTasks.CreateTask(taskMessage).RunAsync(async task =>
        {
            try
            {
                // BeforeInstallEntry fires before any download. AfterInstallEntry fires only when
                // InstallPlugin reports success, and a thrown exception skips it.
                BeforeInstallEntry?.Invoke(this, new EventArgs<IStoreEntry>(entry));
                ActionResult res = await InstallPlugin(entry, task);
                if (!res.Status)
                {
                    task.End(TaskState.Failed, "Failed to install " + entry.Name + ": " + res.Reason);
                    return;
                }

                AfterInstallEntry?.Invoke(this, new EventArgs<IStoreEntry>(entry));
                task.End(TaskState.Success, "");
            }
            catch (Exception e)
            {
                task.End(TaskState.Failed, "Failed to install " + entry.Name + ": " + e.Message);
            }
        });
    }

    private async Task<ActionResult> InstallPlugin(SpigetEntry entry, RunningTask? task)
    {
        if (string.IsNullOrWhiteSpace(entry.DownloadUrl))
            return ActionResult.FailureReason($"No download URL for entry {entry.Name}");
        string fname = Path.GetFileName(entry.DownloadUrl);
        // For "external" files the extension comes from the URL's file name. Otherwise File.Type
        // itself is used as the extension, so it must carry the dot to match ".zip" or ".jar"
        // below.
        string ext = entry.res.File.Type == "external" ? Path.GetExtension(fname) : entry.res.File.Type;

        // Try to get filename
        if (Path.GetExtension(fname) != ext)
            fname = $"{string.Join("_", entry.Name.Split(Path.GetInvalidFileNameChars()))}.{entry.Id}{ext}";

        // If the URL's file name did not end in ext, it was replaced above by the entry name, with
        // invalid file-name characters turned into underscores, plus the id. For example, Name
        // "Chat/Tools", Id "123" and ext ".jar" give "Chat_Tools.123.jar". The GUID keeps temp
        // names distinct when the same id is downloaded more than once.
        string tempPath = Path.Combine(Path.GetTempPath(), $"{entry.Id}-{Guid.NewGuid()}{ext}");

        // Download into temporary file
        if (!await Utilities.DownloadFileWithProgressAsync(entry.DownloadUrl, tempPath, task,
                false, UserAgent))
            return ActionResult.FailureReason($"Failed to download {entry.Name}");

        // Set file attributes (Windows: Temporary flag)
        if (OperatingSystem.IsWindows())
            File.SetAttributes(tempPath, FileAttributes.Temporary);

        // Try to install plugin
        List<string> installedFiles = [];
        // if is zip, extract
        if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // Extract zip archive
            string outPath = Path.Combine(App.BaseDirectory, PluginsDir);
            // The archive is extracted straight into plugins. The names that
            // ExtractZipArchiveAsync reports become the installed file list, which is later used
            // to disable or delete those files.
            Directory.CreateDirectory(outPath);

            try
            {
                List<string> extracted = [];
                await Utilities.ExtractZipArchiveAsync(tempPath, outPath, extractedFiles: extracted);
                installedFiles.AddRange(extracted);
            }
            catch (Exception e)
            {
                // On failure the temp file is removed and the task is ended here, and no
                // InstalledItem is recorded.
                File.Delete(tempPath);
                task?.End(TaskState.Failed, "Failed to extract " + entry.Name + ": " + e.Message);
                return ActionResult.FailureReason($"Failed to extract {entry.Name}: {e.Message}");
            }
        }
        else if (ext.Equals(".jar", StringComparison.OrdinalIgnoreCase))
        {
            // Direct file, move to plugins folder
            string outputPath = Path.Combine(App.BaseDirectory, PluginsDir, fname);
            Directory.CreateDirectory(Path.Combine(App.BaseDirectory, PluginsDir));
            // The move overwrites any jar with the same name, so an update lands in place of the
            // earlier file.
            File.Move(tempPath, outputPath, true);

            // Only the bare file name is recorded. DeleteEntry and SetEntryDisabled later combine
            // it with the plugins or plugins.disabled directory.
            installedFiles.Add(fname);

            // done, remove temp file attributes if on windows
            if (OperatingSystem.IsWindows())
                File.SetAttributes(outputPath, FileAttributes.Normal);
        }
        else
        {
            // Any other extension is rejected and nothing is installed. This includes the empty
            // extension from an extensionless external URL.
            File.Delete(tempPath);
            task?.End(TaskState.Failed,
                $"Failed to install entry {entry.Name} - file extension ({ext}) is not a supported type.");
            return ActionResult.FailureReason($"Unsupported file type for {entry.Name}: {ext}");
        }


        // Add installed item to store
        InstalledItem newInstalledItem = new()
        {
            EntryId = entry.Id,
            StoreName = Id,
            InstalledOn = DateTime.UtcNow,
            InstalledVersion = entry.Version,
            EntryInstalledFiles = installedFiles
        };

        // Add to store
        datastore.Add(newInstalledItem);

        // delete temporary file
        File.Delete(tempPath);
        // In the .jar branch the temp file was already moved away. File.Delete on a missing path
        // does not throw, so the cleanup just before this return works for both branches.
        return ActionResult.Success;
    }


    public override Task SetEntryDisabled(string id, bool disabled)
    {
        // When the item is not installed, this returns a failure result as a completed task.
        InstalledItem? installedItem = FindInstalledItem(id);
        if (installedItem == null)
            return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));
        // When the item is already in the requested state, nothing moves.
        if (installedItem.Disabled == disabled)
            return Task.FromResult(ActionResult.Success);

        installedItem.Disabled = disabled;

        // Move files from plugins dir to plugins.disabled dir (or reverse)
        string pluginsDir = Path.Combine(App.BaseDirectory, PluginsDir);
        string disabledPluginsDir = Path.Combine(App.BaseDirectory, DisabledPluginsDir);

        // Disabling moves files from plugins to plugins.disabled, and the else branch mirrors it.
        // DeleteEntry depends on this, because it picks the directory from Disabled.
        if (disabled)
        {
            if (!Directory.Exists(disabledPluginsDir))
                Directory.CreateDirectory(disabledPluginsDir);
            // Move files to disabled directory
            foreach (string file in installedItem.EntryInstalledFiles ?? [])
            {
                string sourcePath = Path.Combine(pluginsDir, file);
                string destPath = Path.Combine(disabledPluginsDir, file);
                // Each file is moved with overwrite, and any subdirectory it sits in is created
                // first. Files missing at the source are skipped, so a partly moved set can still
                // be toggled.
                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                if (File.Exists(sourcePath))
                    File.Move(sourcePath, destPath, true);
            }
        }
        else
        {
            if (!Directory.Exists(pluginsDir))
                Directory.CreateDirectory(pluginsDir);
            // Move files back to plugins directory
            foreach (string file in installedItem.EntryInstalledFiles ?? [])
            {
                string sourcePath = Path.Combine(disabledPluginsDir, file);
                string destPath = Path.Combine(pluginsDir, file);
                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                if (File.Exists(sourcePath))
                    File.Move(sourcePath, destPath, true);
            }
        }

        // Update store
        datastore.Update(installedItem);

        // The Update call above persists the new Disabled flag, which later tells DeleteEntry
        // which directory to use.
        return Task.CompletedTask;
    }

    public override async Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm,
        int page = 0, int pageSize = 50)
    {
        // A null, empty or whitespace term returns an empty page without calling the API.
        if (string.IsNullOrWhiteSpace(searchTerm))
            return PagedRecords<IStoreEntry>.Empty; // Return empty search

        // The term is percent-escaped as a path segment, so "world edit" becomes "world%20edit".
        // The paging headers and mapping then follow the same steps as GetEntriesForCategory.
        string url =
            $"{ServerBaseURI}search/resources/{Uri.EscapeDataString(searchTerm)}?page={page}&size={pageSize}";
        HttpResponseMessage httpResponse = await HttpClient.GetAsync(url);
        if (!httpResponse.IsSuccessStatusCode)
            return PagedRecords<IStoreEntry>.Empty;

        int totalCount = int.Parse(httpResponse.Headers.GetValues("X-Total").FirstOrDefault() ?? "0");
        int pageSizeActual = int.Parse(httpResponse.Headers.GetValues("X-Page-Size").FirstOrDefault() ?? "0");
        int pageIdx = int.Parse(httpResponse.Headers.GetValues("X-Page-Index").FirstOrDefault() ?? "0");

        IEnumerable<SpigetResource>? data =
            JsonConvert.DeserializeObject<IEnumerable<SpigetResource>>(
                await httpResponse.Content.ReadAsStringAsync());
        if (data is null)
            return PagedRecords<IStoreEntry>.Empty;
        List<SpigetEntry> list = data.Select(SpigetEntry.From).ToList();
        list.ForEach(PopulateInstallInfo);
        return new PagedRecords<IStoreEntry>(totalCount, pageIdx, pageSizeActual, list);
    }
}
