/*
 * Holds the store plugin's settings: which stores are active and whether to shut the app down
 * before installing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using ModuleShared;
using StorePlugin.Stores;

namespace StorePlugin
{
    public class Settings : SettingStore
	{
		/// <summary>
		/// Each named member except None maps to one store class in ActiveStoreTypes.
		/// </summary>
		public enum AvailableStore
		{
			None,
			Minecraft_SpiGet,
			Minecraft_Modrinth,
			Minecraft_Hangar,
			CurseForge,
			AmpThemesStore
		}

		[Description("External Services")]
		[SettingsGroupName("Store (Beta):shopping_bag")]
		public class StoreSettings : SettingSectionStore
		{
			/// <summary>
			/// Lazily maps each enum value to its store class on every enumeration; None is
			/// dropped, and a value outside the named members throws only when the sequence is
			/// enumerated.
			/// </summary>
			internal IEnumerable<Type> ActiveStoreTypes => ActiveStores.Select(store =>
			{
				return store switch
				{
					AvailableStore.Minecraft_SpiGet => typeof(SpigetStore),
					AvailableStore.Minecraft_Modrinth => typeof(ModrinthStore),
					AvailableStore.Minecraft_Hangar => typeof(PaperHangarStore),
					AvailableStore.CurseForge => typeof(CurseForgeStore),
					AvailableStore.AmpThemesStore => typeof(AmpThemesStore),
					AvailableStore.None => null,
					_ => throw new InvalidOperationException(),
				};
			}).Where(type => type != null);
			public bool ShutdownAppBeforeInstall = false;

            public List<AvailableStore> ActiveStores = [];
        }

		public StoreSettings Stores = new();
	}
}
