/*
 * Database row for one installed entry, which StoreBase matches through StoreName (the store's
 * type name) and EntryId.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace StorePlugin
{
    public class InstalledItem
	{

		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		public string StoreName { get; set; } = string.Empty;

		public string EntryId { get; set; } = string.Empty;

		public string InstalledVersion { get; set; } = string.Empty;

		/// <summary>
		/// The file list is stored serialised in EntryInstalledFilesBlob, and JsonIgnore keeps that
		/// blob out of JSON output.
		/// </summary>
		[TextBlob(nameof(EntryInstalledFilesBlob))]
		public List<string> EntryInstalledFiles { get; set; }

		[JsonIgnore]
		public string EntryInstalledFilesBlob { get; set; }

		public DateTime InstalledOn { get; set; }

		public bool Disabled { get; set; }

		public bool AutoUpdate { get; set; }
	}
}
