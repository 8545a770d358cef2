/*
 * Base class for store backends: subclasses supply catalogue lookups, install, delete and disable,
 * while this class tracks installed entries in InstalledItem rows matched on StoreName equal to Id
 * and on EntryId. Installed and update listings re-fetch every installed entry through GetEntry
 * and page the result in memory. Updating one entry deletes it and reinstalls it, and
 * UpdateAllEntries repeats that for every pending update inside a running task. The constructor
 * gives each store its own HttpClient with a 30 second timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ModuleShared;
using ModuleShared.Web;
using SQLite;
using static ModuleShared.EventArgs;

namespace StorePlugin
{
	public abstract class StoreBase : IStoreInfo
	{
		internal readonly IDataStoreProvider datastore;

		public abstract string Name { get; }

		/// <summary>
		/// Also the value stored in InstalledItem.StoreName, so renaming a store class leaves its
		/// existing rows unmatched.
		/// </summary>
		public string Id => GetType().Name;
		public abstract string Description { get; }

		public abstract string LogoUrl { get; }

		public abstract string BrandColor1 { get; }

		public abstract string BrandColor2 { get; }

		public abstract string BrandColor3 { get; }

		public virtual bool HasPaidEntries => false;

		/// <summary>
		/// Embeds Id so each store's requests identify the store class.
		/// </summary>
		public string UserAgent => "CaldaNix-AMP/2 (StorePlugin; " + this.Id + ")";

		public EventHandler<EventArgs<IStoreEntry>> BeforeInstallEntry;
		public EventHandler<EventArgs<IStoreEntry>> AfterInstallEntry;
		public EventHandler<EventArgs<IStoreEntry>> BeforeUninstallEntry;
		public EventHandler<EventArgs<IStoreEntry>> AfterUninstallEntry;

		public abstract bool Unavailable { get; }

		public abstract bool CanInstall { get; }

		public abstract bool CanUninstall { get; }

		public abstract bool CanUpdate { get; }

		public abstract bool CanEnableDisable { get; }

		public virtual bool CanPreview => false;

		public virtual Task Init() => Task.CompletedTask;

		public abstract Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50);

		public abstract Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, int page = 0, int pageSize = 50);

		public abstract Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50);

		public abstract Task<IStoreEntry> GetEntry(string id);

		public virtual bool IsInstalled(string id) => datastore.Table<InstalledItem>().Any(i => i.EntryId == id && i.StoreName == this.Id);

		public virtual Task<PagedRecords<IStoreEntry>> GetUpdates(int page = 0, int pageSize = 50)
		{
			return GetInstalledEntries(true, page, pageSize);
		}

		public virtual Task<PagedRecords<IStoreEntry>> GetInstalledEntries(int page = 0, int pageSize = 50)
		{
			return GetInstalledEntries(false, page, pageSize);
		}

		/// <summary>
		/// Makes one GetEntry call per installed id, and ids the store no longer returns are left
		/// out. Entries with updates sort first, then by name, before paging; an empty list or a
		/// page past the end yields PagedRecords.Empty with TotalCount 0.
		/// </summary>
		public virtual async Task<PagedRecords<IStoreEntry>> GetInstalledEntries(bool updatesOnly, int page = 0, int pageSize = 50)
		{
			// This will load ALL the entries into memory
			var installedIds = datastore.Get<InstalledItem>(i => i.StoreName == this.Id).Select(i => i.EntryId).ToList();

			List<IStoreEntry> result = [];

			foreach (var entryId in installedIds)
			{
				var entry = await GetEntry(entryId);

				if (entry != null)
				{
					if (!updatesOnly || entry.UpdateAvailable)
					{
						result.Add(entry);
					}
				}
			}

			// For example, four results with pageSize 3 give three on page 0, one on page 1, and
			// Empty for page 2.
			return PagedRecords<IStoreEntry>.From(result.OrderByDescending(e => e.UpdateAvailable).ThenBy(e => e.Name).ToList(), pageSize, page);
		}

		public virtual Task SetEntryAutoUpdate(string id, bool autoUpdate)
		{
			var installedItem = FindInstalledItem(id);

			// Without a row nothing is written, and the returned task carries a failure
			// ActionResult.
			if (installedItem == null)
			{
				return Task.FromResult(ActionResult.FailureReason($"Entry {id} is not installed."));
			}

			installedItem.AutoUpdate = autoUpdate;
			datastore.Update(installedItem);

			return Task.CompletedTask;
		}

		public virtual InstalledItem FindInstalledItem(string id)
		{
			return datastore.Get<InstalledItem>(i => i.EntryId == id && i.StoreName == this.Id).FirstOrDefault();
		}

		public abstract Task<RunningTask> InstallEntry(string id);

		public abstract Task<ActionResult> DeleteEntry(string id);

		/// <summary>
		/// Fetches the entry before deleting it, so a missing entry aborts with nothing removed and
		/// the uninstall event still has the entry's data; then it deletes, raises
		/// AfterUninstallEntry and installs by id.
		/// </summary>
		public virtual async Task<RunningTask> UpdateEntry(string id)
		{
			if (!IsInstalled(id))
			{
				return RunningTask.FailureReason($"Entry {id} is not installed.");
			}

			var entry = await GetEntry(id);

			if(entry == null)
			{
				return RunningTask.FailureReason($"No such entry with id {id}");
			}


			var uninstallResult = await DeleteEntry(id);

			if (!uninstallResult.Status)
			{
				return RunningTask.FailureReason($"Failed to uninstall {id}: {uninstallResult.Reason}");
			}

			AfterUninstallEntry?.Invoke(this, new EventArgs<IStoreEntry>(entry));

			return await InstallEntry(id);
		}

		public abstract Task SetEntryDisabled(string id, bool disabled);

		public virtual Task<RunningTask> UpdateAllEntries()
		{
			return Task.FromResult(RunningTasks.CreateTask("StorePlugin.UpdateAllEntries", "Updating all entries in store")
				.RunAsync(async t =>
				{
					// Using int.MaxValue as page size puts every pending update on page 0, since
					// ceil(n / int.MaxValue) is 1 for any non-empty list.
					var updates = await GetUpdates(0, int.MaxValue);

					int doneCount = 0;

					var numRecords = updates.Records.Count();

					// An empty list comes back as PagedRecords.Empty, so TotalCount 0 means
					// nothing to update and the task ends without ever being shown.
					if (updates.TotalCount == 0)
					{
						t.End(TaskState.Success, "No updates available.");
						return;
					}

					// Show this task in the UI
					t.HideFromUI = false;

					foreach (var entry in updates.Records)
					{
						doneCount++;

						// Progress advances before the cancel check; with four records, the second
						// one sets (2 / 4) * 100 = 50.
						t.ProgressPercent = (int)((double)doneCount / numRecords * 100);

						t.Speed = $"Updating {doneCount}/{numRecords} store items...";

						if (t.CancelPending) break;

						if (entry.IsInstalled && entry.UpdateAvailable)
						{
							var result = await UpdateEntry(entry.Id);

							if (!result.Status)
							{
								t.End(TaskState.Error, "Failed to update entry " + entry.Id + ": " + result.Reason);
							}
						}
					}

					t.End(TaskState.Success, "");
				}));
		}

		internal virtual void PopulateInstallInfo(IStoreEntry entry)
		{
			var installedItem = FindInstalledItem(entry.Id);
			if (installedItem != null)
			{
				entry.IsInstalled = true;
				entry.InstalledVersion = installedItem.InstalledVersion;
				entry.InstalledDate = installedItem.InstalledOn;
				entry.Disabled = installedItem.Disabled;
				entry.AutoUpdate = installedItem.AutoUpdate;
				return;
			}

			// With no row, Disabled and AutoUpdate keep whatever the entry already held, and
			// UpdateAvailable becomes false because IsInstalled is false.
			entry.IsInstalled = false;
			entry.InstalledVersion = string.Empty;
			entry.InstalledDate = null;
		}

		internal HttpClient HttpClient { get; }

		internal IApplicationWrapper App { get; }

		internal IQuiescable? Quiescable { get; }

		internal IRunningTasksManager RunningTasks { get; }


		protected StoreBase(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore)
		{
			this.datastore = datastore;

			var httpHandler = new HttpClientHandler();

			HttpClient = new HttpClient(httpHandler)
			{
				Timeout = TimeSpan.FromSeconds(30)
			};

			App = app;
			// Null when the app does not implement IQuiescable.
			Quiescable = app as IQuiescable;
			RunningTasks = tasks;
		}
	}
}
