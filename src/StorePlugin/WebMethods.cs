/*
 * JSON API for the store UI: each method looks up a store by name in the dictionary filled by
 * PluginMain and forwards the call unchanged, guarded by one of three permissions. Store names are
 * the store type names used as dictionary keys, and an unknown name makes the indexer throw
 * KeyNotFoundException. Category, entry and search calls always pass the empty entry type, so no
 * entry type is ever chosen from the API.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ModuleShared;
using ModuleShared.Web;
using SQLite;

namespace StorePlugin
{
	internal class WebMethods : WebMethodsBase
	{
		Dictionary<string, StoreBase> stores;
		IRunningTasksManager tasks;

		public WebMethods(Dictionary<string, StoreBase> stores, IRunningTasksManager tasks)
		{
			this.stores = stores;
			this.tasks = tasks;
		}
		/// <summary>
		/// Each JSON method requires one of these, so browsing, installing and updating are granted
		/// separately.
		/// </summary>
		public enum StorePermissions
		{
			BrowseStores,
			InstallStoreEntries,
			UpdateStoreEntries
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.BrowseStores)]
		public IEnumerable<IStoreInfo> GetAvailableStores()
		{
			return stores.Values;
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.BrowseStores)]
		public Task<IEnumerable<IStoreCategory>> GetStoreCategories(string StoreName)
		{
			return stores[StoreName].GetCategories(EmptyStoreEntryType.Instance);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.BrowseStores)]
		public Task<PagedRecords<IStoreEntry>> GetStoreEntriesForCategory(string StoreName, string CategoryId, int page = 0, int pageSize = 50)
		{
			return stores[StoreName].GetEntriesForCategory(EmptyStoreEntryType.Instance, CategoryId, page, pageSize);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.BrowseStores)]
		public Task<PagedRecords<IStoreEntry>> SearchStore(string StoreName, string SearchQuery, int page = 0, int pageSize = 50)
		{
			return stores[StoreName].Search(EmptyStoreEntryType.Instance, SearchQuery, page, pageSize);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.InstallStoreEntries)]
		public Task<RunningTask> InstallStoreEntry(string StoreName, string EntryId)
		{
			return stores[StoreName].InstallEntry(EntryId);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.InstallStoreEntries)]
		public Task<ActionResult> UninstallStoreEntry(string StoreName, string EntryId)
		{
			return stores[StoreName].DeleteEntry(EntryId);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.UpdateStoreEntries)]
		public Task<RunningTask> UpdateStoreEntry(string StoreName, string EntryId)
		{
			return stores[StoreName].UpdateEntry(EntryId);
		}

		/// <summary>
		/// Reading a single entry needs the install permission rather than the browse permission.
		/// </summary>
		[JSONMethod]
		[RequiresPermissions(StorePermissions.InstallStoreEntries)]
		public Task<IStoreEntry> GetStoreEntry(string StoreName, string EntryId)
		{
			return stores[StoreName].GetEntry(EntryId);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.InstallStoreEntries)]
		public Task SetStoreEntryDisabled(string StoreName, string EntryId, bool Disabled)
		{
			return stores[StoreName].SetEntryDisabled(EntryId, Disabled);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.InstallStoreEntries)]
		public Task SetStoreEntryAutoUpdate(string StoreName, string EntryId, bool AutoUpdate)
		{
			return stores[StoreName].SetEntryAutoUpdate(EntryId, AutoUpdate);
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.UpdateStoreEntries)]
		public Task<RunningTask> UpdateStoreEntries(string StoreName)
		{
			// Updates only the named store, whatever its CanUpdate flag, unlike UpdateEverything.
			return stores[StoreName].UpdateAllEntries();
		}

		[JSONMethod]
		[RequiresPermissions(StorePermissions.UpdateStoreEntries)]
		public Task<RunningTask> UpdateEverything()
		{
			// Runs as one running task that visits the stores in dictionary order, starting each
			// store's UpdateAllEntries in turn.
			return Task.FromResult(tasks.CreateTask("Updating all stores", "Updating all store entries").RunAsync(async (task) =>
			{
				// Stores with CanUpdate false are skipped without any message.
				foreach (var store in stores.Values.Where(s => s.CanUpdate))
				{
					task.Speed = $"Updating {store.Name} store entries...";
					var result = await store.UpdateAllEntries();
					// The first store whose returned task reports failure ends the whole task with
					// an error, and later stores are skipped.
					if (!result.Status)
					{
						task.End(TaskState.Error, $"Failed to update store {store.Name}: {result.Reason}");
						return;
					}
				}
				task.End(TaskState.Success);
			}
			));
		}
	}
}
