/*
 * Describes one store item as shown to clients: catalogue data from the store plus settable
 * install state that StoreBase.PopulateInstallInfo fills from the database.
 */
using System;
using System.ComponentModel;

namespace StorePlugin
{
	public interface IStoreEntry
	{
		string Id { get; }
		string Slug { get; }
		string Name { get; }
		string Description { get; }
		string Version { get; }
		string AuthorName { get; }

		string AuthorId { get; }

		string[] Tags { get; }

		string[] Categories { get; }

		string[] Dependencies { get; }

		string[] Provides { get; }

		int DownloadCount { get; }

		string DownloadUrl { get; }

		string SourceUrl { get; }

		string IconUrl { get; }

		string DiscussionUrl { get; }

		string[] ScreenshotUrls { get; }

		int? RatingStars { get; }

		int? RatingCount { get; }

		long? SizeBytes { get; }

		/// <summary>
		/// True for any version string mismatch once installed, so an installed 1.2 against a store
		/// 1.1 also counts; this is string inequality, not ordering.
		/// </summary>
		public bool UpdateAvailable => IsInstalled && Version != InstalledVersion;

		public bool RequiresManualInstall => false;

		public bool RequiresPayment => false;

		public string PaymentCurrency => string.Empty;

		public decimal PaymentAmount => 0.0M;

		bool IsInstalled { get; set; }

		string? InstalledVersion { get; set; }

		DateTime? InstalledDate { get; set; }

		bool Disabled { get; set; }

		bool AutoUpdate { get; set; }


	}
}
