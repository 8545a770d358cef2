/*
 * Provides a plugin store backed by the Hangar HTTP API. It lists categories, pages through
 * projects by category, popularity or search term, and installs, disables or deletes plugin files
 * under the server's plugins directory. Browse and search calls fetch a page of projects, then
 * ConvertResultToEntries looks up each project's latest version in parallel and builds entries.
 * Those entries go into EntryCache, which GetEntry also uses. InstallPlugin writes an
 * InstalledItem listing the files it placed, and SetEntryDisabled and DeleteEntry later read that
 * list to move or remove the same files.
 */
using ModuleShared;
using Newtonsoft.Json;
using System.Collections;
using System.Text.RegularExpressions;
using static ModuleShared.Utilities;

namespace StorePlugin.Stores;

class PaperHangarStore : StoreBase
{
	/// <summary>
	/// When the HANGAR_API_URL environment variable is set, it replaces the public API root; it is
	/// read once, when the type is initialized.
	/// </summary>
	private static readonly string ApiBase = Environment.GetEnvironmentVariable("HANGAR_API_URL") ?? "https://hangar.papermc.io/api/v1";
	/// <summary>
	/// The two meta category ids are never sent to Hangar as categories: Installed is answered from
	/// local records, and Popular switches to a download-sorted query with no category filter.
	/// </summary>
	private const string PopularMetaCategory = "__POPULAR__";
	private const string InstalledMetaCategory = "__INSTALLED__";
	private const string PluginsDir = "plugins";
	/// <summary>
	/// Disabled plugins are moved here with their relative paths unchanged, so re-enabling can move
	/// them back to the same places.
	/// </summary>
	private const string DisabledPluginsDir = "plugins.disabled";
	/// <summary>
	/// Keyed by Hangar project id and shared by the list path and GetEntry; every cache hit calls
	/// PopulateInstallInfo again before the entry is returned.
	/// </summary>
	private readonly InMemoryCache<string, PaperHangarEntry> EntryCache = new(TimeSpan.FromMinutes(15));

	/// <summary>
	/// Returned unchanged for every entry type and page; apart from the two meta entries, each id
	/// is passed to Hangar as its category filter.
	/// </summary>
	private static readonly IEnumerable<IStoreCategory> paperHangarCategories = new IStoreCategory[]
	{
		new StoreCategoryVM("Popular Plugins", PopularMetaCategory, "trophy", "Frequently downloaded plugins"),
		new StoreCategoryVM("Installed Plugins", InstalledMetaCategory, "hard_drive_2", "Plugins installed on this server"),
		new StoreCategoryVM("Admin Tools", "admin_tools", "handyman", ""),
		new StoreCategoryVM("Chat", "chat", "chat_bubble", ""),
		new StoreCategoryVM("Developer Tools", "dev-tools", "data_object", ""),
		new StoreCategoryVM("Economy", "economy", "payments", ""),
		new StoreCategoryVM("Gameplay", "gameplay", "stadia_controller", ""),
		new StoreCategoryVM("Games", "games", "gamepad", ""),
		new StoreCategoryVM("Protection", "protection", "health_and_safety", ""),
		new StoreCategoryVM("Role Playing", "role_playing", "chess", ""),
		new StoreCategoryVM("World Management", "world_management", "globe", ""),
		new StoreCategoryVM("Miscellaneous", "misc", "category", "")
	};

	public PaperHangarStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore) : base(app, tasks, datastore)
	{
	}

	public override string Name => "Hangar";

	public override string Description => "Hangar allows you to find and download the best Paper plugins, Velocity plugins or Waterfall plugins for your Minecraft server";

	public override string LogoUrl => "https://hangar.papermc.io/_nuxt/hangar-logo.DNKyJEtq.svg";

	public override string BrandColor1 => "#3371ed";

	public override string BrandColor2 => "#000";

	public override string BrandColor3 => "#fff";

	public override bool CanInstall => true;

	public override bool CanUninstall => true;

	public override bool CanUpdate => true;

	public override bool CanEnableDisable => true;

	public override bool Unavailable => false;

	/// <summary>
	/// Deletes each recorded file, then the datastore record. The first failing file returns at
	/// once, leaving earlier files deleted and the record in place; files already missing are
	/// skipped.
	/// </summary>
	public override Task<ActionResult> DeleteEntry(string id)
	{
		InstalledItem? installed = FindInstalledItem(id);

		if (installed == null)
			return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));

		foreach (string fileName in installed.EntryInstalledFiles ?? [])
		{
			// Files are resolved in plugins.disabled when the record is disabled, since that is
			// where SetEntryDisabled moved them.
			string baseDir = Path.GetFullPath(Path.Combine(App.BaseDirectory, installed.Disabled ? DisabledPluginsDir : PluginsDir));
			string fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName));

			// Both paths are normalized by GetFullPath, so a recorded name such as "../server.jar"
			// resolves outside baseDir and is refused; the comparison ignores case only on
			// Windows.
			if (!fullPath.StartsWith(baseDir, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
				return Task.FromResult(ActionResult.FailureReason($"File {fileName} is not in the plugins directory."));

			if (File.Exists(fullPath))
			{
				try
				{
					File.Delete(fullPath);
				}
				catch (Exception ex)
				{
					return Task.FromResult(ActionResult.FailureReason($"Failed to delete file {fileName}: {ex.Message}"));
				}
			}
		}

		datastore.Delete(installed);

		return Task.FromResult(ActionResult.Success);
	}

	/// <summary>
	/// The paging arguments and entry type are ignored.
	/// </summary>
	public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50)
	{
		return Task.FromResult(paperHangarCategories);
	}

	/// <summary>
	/// Projects whose version request fails are left out of the returned list and are not cached,
	/// so one bad project does not fail the whole page.
	/// </summary>
	private async Task<List<IStoreEntry>> ConvertResultToEntries(HangarResult<HangarProject> result)
	{
		List<IStoreEntry> entries = [];

		await Parallel.ForEachAsync(
			result.Result.AsParallel(),
			async (project, cancellationToken) =>
			{
				// A cache hit skips the per-project version request.
				if (EntryCache.TryGetValue(project.Id, out PaperHangarEntry? existingEntry))
				{
					PopulateInstallInfo(existingEntry);
					// Parallel callbacks share the list, so every add is done under its lock.
					lock (entries)
						entries.Add(existingEntry);
					return;
				}

				var versionResp = await HttpClient.GetAsync($"{ApiBase}/projects/{project.Id}/versions?limit=1", cancellationToken);

				if (!versionResp.IsSuccessStatusCode)
					return;

				var versionJson = await versionResp.Content.ReadAsStringAsync(cancellationToken);
				var versionResult = JsonConvert.DeserializeObject<HangarResult<HangarVersion>>(versionJson);

				// The version can be null when the JSON does not parse or has no results; the
				// entry is still built and cached.
				var entry = new PaperHangarEntry(project, versionResult?.Result.FirstOrDefault());
				PopulateInstallInfo(entry);
				EntryCache.Add(project.Id, entry);
				lock (entries)
					entries.Add(entry);
			});

		// Parallel completion order is arbitrary, so entries are re-sorted by their project's
		// index in the API result to keep Hangar's ordering.
		return entries.OrderBy(e => result.Result.FindIndex(p => p.Id == e.Id)).ToList();
	}

	public override async Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, int page = 0, int pageSize = 50)
	{
		// Handle installed plugins meta-category
		if (categoryId == InstalledMetaCategory)
			return await GetInstalledEntries(page, pageSize);

		// The offset is page times pageSize, so page 2 with size 50 asks for offset 100; the
		// leading "-" sorts descending.
		string apiUrl = categoryId == PopularMetaCategory
			? $"{ApiBase}/projects?limit={pageSize}&offset={page * pageSize}&sort=-downloads"
			: $"{ApiBase}/projects?category={Uri.EscapeDataString(categoryId)}&limit={pageSize}&offset={page * pageSize}&sort=-stars";

		HttpResponseMessage response = await HttpClient.GetAsync(apiUrl);

		if (!response.IsSuccessStatusCode)
			return PagedRecords<IStoreEntry>.Empty;

		string responseData = await response.Content.ReadAsStringAsync();
		HangarResult<HangarProject>? result = JsonConvert.DeserializeObject<HangarResult<HangarProject>>(responseData);

		if (result == null || result.Result == null)
			return PagedRecords<IStoreEntry>.Empty;

		List<IStoreEntry> entries = await ConvertResultToEntries(result);

		// The total comes from Hangar's pagination, so the page may hold fewer entries than
		// pageSize when version lookups were dropped.
		return new PagedRecords<IStoreEntry>(result.Pagination.Count, page, pageSize, entries);
	}

	/// <summary>
	/// Unlike the list path, an uncached project without any version returns null here, while a
	/// cached entry built with a null version is still returned.
	/// </summary>
	public override async Task<IStoreEntry?> GetEntry(string id)
	{
		if (EntryCache.TryGetValue(id, out PaperHangarEntry cachedEntry))
		{
			PopulateInstallInfo(cachedEntry);
			return cachedEntry;
		}

		HttpResponseMessage projectResp = await HttpClient.GetAsync($"{ApiBase}/projects/{id}");

		if (!projectResp.IsSuccessStatusCode)
			return null;

		string projectJson = await projectResp.Content.ReadAsStringAsync();
		HangarProject? project = JsonConvert.DeserializeObject<HangarProject>(projectJson);

		if (project == null)
			return null;

		HttpResponseMessage versionResp = await HttpClient.GetAsync($"{ApiBase}/projects/{id}/versions?limit=1");

		if (!versionResp.IsSuccessStatusCode)
			return null;

		string versionJson = await versionResp.Content.ReadAsStringAsync();
		HangarResult<HangarVersion>? versionResult = JsonConvert.DeserializeObject<HangarResult<HangarVersion>>(versionJson);

		if (versionResult == null || versionResult.Result.Count == 0)
			return null;

		PaperHangarEntry entry = new PaperHangarEntry(project, versionResult.Result[0]);
		PopulateInstallInfo(entry);

		EntryCache.Add(id, entry);

		return entry;
	}

	/// <summary>
	/// Serves both install and update, choosing the task label from IsInstalled. The running task
	/// is returned at once and the work runs inside RunAsync.
	/// </summary>
	public override async Task<RunningTask> InstallEntry(string id)
	{
		IStoreEntry? storeEntry = await GetEntry(id);

		if (storeEntry is not PaperHangarEntry entry)
			return RunningTask.FailureReason($"No such entry with id {id}");

		string taskName = entry.IsInstalled ? "Updating " + entry.Name + "..." : "Installing " + entry.Name + "...";
		return RunningTasks.CreateTask(taskName).RunAsync(async (task) =>
		{
			try
			{
				// Raised before the download starts; AfterInstallEntry is raised only after
				// InstallPlugin succeeds.
				BeforeInstallEntry?.Invoke(this, new EventArgs<IStoreEntry>(entry));

				ActionResult result = await InstallPlugin(entry, task);

				if (!result.Status)
				{
					task.End(TaskState.CompletedWithErrors, $"Failed to install {entry.Name}: {result.Reason}");
					return;
				}

				AfterInstallEntry?.Invoke(this, new EventArgs<IStoreEntry>(entry));

				task.End(TaskState.Completed);
			}
			catch (Exception ex)
			{
				task.End(TaskState.CompletedWithErrors, $"Failed to install {entry.Name}: {ex.Message}");
				return;
			}
		});
	}

	private async Task<string> GetMimeTypeFromURI(string uri)
	{
		// A failed request yields an empty string, which then fails the allowed content type
		// check.
		HttpResponseMessage response = await HttpClient.GetAsync(uri);

		if (!response.IsSuccessStatusCode)
			return string.Empty;

		return response.Content.Headers.ContentType?.MediaType ?? string.Empty;
	}

	private async Task<ActionResult> InstallPlugin(PaperHangarEntry entry, RunningTask? task)
	{
		string[] allowedContentTypes =
		{
			"application/zip",
			"application/x-zip-compressed",
			"application/octet-stream",
			"application/x-java-archive",
			"application/java-archive",
		};

		// Uses the first item in the version's Downloads dictionary.
		string downloadUrl = entry.VersionInfo?.Downloads.Values.FirstOrDefault()?.DownloadUrl ?? string.Empty;

		if (string.IsNullOrWhiteSpace(downloadUrl))
			return ActionResult.FailureReason($"No download URL found for entry {entry.Name} - it may need to be installed manually.");

		string mimeType = await GetMimeTypeFromURI(downloadUrl);

		// A download link that answers with any other media type, such as an HTML page, is
		// refused, and the plugin must be installed by hand.
		if (!allowedContentTypes.Contains(mimeType, StringComparer.OrdinalIgnoreCase))
			return ActionResult.FailureReason($"Plugin is not available via direct download and must be installed manually.");

		// Octet-stream and any unlisted type map to ".jar"; this value is used only when the URL
		// has no extension.
		string expectedFileExtension = mimeType switch
		{
			"application/zip" or "application/x-zip-compressed" => ".zip",
			"application/octet-stream" or "application/x-java-archive" or "application/java-archive" => ".jar",
			_ => ".jar"
		};

		// For a URL ending in "MyPlugin-1.2.jar", this gives ".jar" and the file name
		// "MyPlugin-1.2.jar".
		string extension = Path.GetExtension(downloadUrl);
		string fileName = Path.GetFileName(downloadUrl);

		if (string.IsNullOrWhiteSpace(extension) || !extension.StartsWith('.'))
		{
			// For a name like "My Plugin!", this builds the file name "My_Plugin_.jar" when the
			// expected type is a jar.
			string sanitizedName = Regex.Replace(entry.Name, @"[^a-zA-Z0-9_\-]", "_");
			extension = expectedFileExtension;
			fileName = $"{sanitizedName}{extension}";
		}

		string tempDir = Path.GetTempPath();
		// The entry id plus a new GUID keeps concurrent downloads from sharing a temp file.
		string tempPath = Path.Combine(tempDir, $"{entry.Id}-{Guid.NewGuid()}{extension}");

		if (!await DownloadFileWithProgressAsync(entry.DownloadUrl, tempPath, task, userAgent: UserAgent))
			return ActionResult.FailureReason($"Failed to download {entry.Name}");

		if (OperatingSystem.IsWindows())
			File.SetAttributes(tempPath, FileAttributes.Temporary);

		List<string> installedFiles = new();

		// The paths reported by the extractor become the record's file list, which disable and
		// delete later resolve against the plugins directory.
		if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
		{
			string pluginsDir = Path.Combine(App.BaseDirectory, PluginsDir);
			Directory.CreateDirectory(pluginsDir);

			try
			{
				List<string> extractedPaths = new();
				await ExtractZipArchiveAsync(tempPath, pluginsDir, extractedFiles: extractedPaths);
				installedFiles.AddRange(extractedPaths);
			}
			catch (Exception ex)
			{
				// The temp file is removed here because the method returns before the final
				// cleanup.
				File.Delete(tempPath);
				task?.End(TaskState.CompletedWithErrors, $"Failed to extract {entry.Name}: {ex.Message}");
				return ActionResult.FailureReason($"Failed to extract {entry.Name}: {ex.Message}");
			}
		}
		else if (extension.Equals(".jar", StringComparison.OrdinalIgnoreCase))
		{
			string targetFile = Path.Combine(App.BaseDirectory, PluginsDir, fileName);
			Directory.CreateDirectory(Path.Combine(App.BaseDirectory, PluginsDir));

			// Overwrite is on, so an update replaces a jar with the same name; only the bare file
			// name is recorded.
			File.Move(tempPath, targetFile, true);
			installedFiles.Add(fileName);

			// Clears the Temporary attribute the file carried as a download.
			if (OperatingSystem.IsWindows())
				File.SetAttributes(targetFile, FileAttributes.Normal);
		}
		else
		{
			File.Delete(tempPath);
			task?.End(TaskState.CompletedWithErrors, $"Failed to install entry {entry.Name} - file extension ({extension}) is not a supported type.");
			return ActionResult.FailureReason($"Unsupported file type for {entry.Name}: {extension}");
		}

		InstalledItem installedItem = new()
		{
			EntryId = entry.Id,
			StoreName = Id,
			InstalledOn = DateTime.UtcNow,
			InstalledVersion = entry.Version,
			EntryInstalledFiles = installedFiles
		};

		// The record is written only after the files are in place.
		datastore.Add(installedItem);

		// In the jar case the file was already moved away, and File.Delete does nothing when the
		// path no longer exists.
		File.Delete(tempPath);

		return ActionResult.Success;
	}

	/// <summary>
	/// Moves the recorded files between plugins and plugins.disabled, keeping their relative paths,
	/// then saves the flag. When the entry is already in the requested state, no files move.
	/// </summary>
	public override Task SetEntryDisabled(string id, bool disabled)
	{
		InstalledItem? installed = FindInstalledItem(id);

		if (installed == null)
			return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));

		if (installed.Disabled == disabled)
			return Task.FromResult(ActionResult.Success);

		installed.Disabled = disabled;

		string fromDir = Path.Combine(App.BaseDirectory, PluginsDir);
		string toDir = Path.Combine(App.BaseDirectory, DisabledPluginsDir);

		if (disabled)
		{
			if (!Directory.Exists(toDir))
				Directory.CreateDirectory(toDir);

			foreach (string relativePath in installed.EntryInstalledFiles ?? new List<string>())
			{
				string fromPath = Path.Combine(fromDir, relativePath);
				string toPath = Path.Combine(toDir, relativePath);

				if (File.Exists(fromPath))
				{
					// Zip-extracted entries can sit in subfolders, so the target folder is created
					// before each move.
					Directory.CreateDirectory(Path.GetDirectoryName(toPath)!);
					File.Move(fromPath, toPath, true);
				}
			}
		}
		else
		{
			if (!Directory.Exists(fromDir))
				Directory.CreateDirectory(fromDir);

			foreach (string relativePath in installed.EntryInstalledFiles ?? new List<string>())
			{
				string fromPath = Path.Combine(toDir, relativePath);
				string toPath = Path.Combine(fromDir, relativePath);

				// Files missing from the source folder are skipped rather than treated as errors.
				if (File.Exists(fromPath))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(toPath)!);
					File.Move(fromPath, toPath, true);
				}
			}
		}

		datastore.Update(installed);

		return Task.CompletedTask;
	}

	public override async Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50)
	{
		// Sorts by downloads descending and asks Hangar to put exact name matches first; the rest
		// follows the category path.
		string apiUrl = $"{ApiBase}/projects?query={Uri.EscapeDataString(searchTerm)}&limit={pageSize}&offset={page * pageSize}&sort=-downloads&prioritizeExactMatch=true";

		HttpResponseMessage response = await HttpClient.GetAsync(apiUrl);

		if (!response.IsSuccessStatusCode)
			return PagedRecords<IStoreEntry>.Empty;

		string responseData = await response.Content.ReadAsStringAsync();
		HangarResult<HangarProject>? result = JsonConvert.DeserializeObject<HangarResult<HangarProject>>(responseData);

		if (result == null || result.Result == null)
			return PagedRecords<IStoreEntry>.Empty;

		List<IStoreEntry> entries = await ConvertResultToEntries(result);

		return new PagedRecords<IStoreEntry>(result.Pagination.Count, page, pageSize, entries);
	}
}
