/*
 * Plugin entry point: the constructor loads settings, registers the InstalledItem table, picks
 * which stores are active, creates each one through the Unity container and keys it by type name
 * in one dictionary. That same dictionary is handed to WebMethods, so stores added later through
 * RegisterStore are visible to the web API. Init then exposes those web methods and publishes this
 * object as the IStoreRepository feature.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using ModuleShared;
using Newtonsoft.Json;
using Unity;
using Unity.Resolution;
using static ModuleShared.EventArgs;

namespace StorePlugin
{
	public class PluginMain : AMPPlugin, IStoreRepository
	{

		private readonly Settings settings;

		private readonly Dictionary<string, StoreBase> stores = [];
		private readonly IUnityContainer container;
		private readonly IFeatureManager features;
		private readonly WebMethods webMethods;


		private void InstantiateStore(Type storeType)
		{
			if (storeType == null) return;

			// Only direct subclasses pass; a store deriving from another StoreBase subclass is
			// rejected here.
			if (storeType.BaseType != typeof(StoreBase))
			{
				throw new ArgumentException($"Type {storeType.FullName} is not a valid store type. It must inherit from {nameof(StoreBase)}.");
			}

			var storeBase = container.Resolve(storeType) as StoreBase;

			if(storeBase == null)
			{
				return;
			}

			storeBase.Init().UnwrapTask();
			// Keyed by type name, which matches StoreBase.Id; Dictionary.Add throws if the same
			// store type is registered twice.
			stores.Add(storeType.Name, storeBase);
		}

		public PluginMain(
			IConfigSerializer config,
			IApplicationWrapper app,
			IDataStoreProvider datastore,
			IUnityContainer container,
			IFeatureManager features
			)
		{

			settings = config.Load<Settings>();

			datastore.RegisterRecordType<InstalledItem>();

			this.container = container;
			this.features = features;

			// For these app types the loaded store choice is overwritten, and this has to happen
			// before ActiveStoreTypes is read below or the replaced list would not take effect.
			if (app.GetType().Name == "MinecraftApp")
			{
				settings.Stores.ActiveStores.Clear();
				settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.Minecraft_SpiGet);
				settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.Minecraft_Modrinth);
				settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.Minecraft_Hangar);
				settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.CurseForge);
			}
			else if (app.GetType().Name == "CompositeServerStatus")
            {
				settings.Stores.ActiveStores.Clear();
				settings.Stores.ActiveStores.AddIfNotContains(Settings.AvailableStore.AmpThemesStore);
            }

			settings.Stores.ActiveStoreTypes.ForEach(s => InstantiateStore(s));


			// Passes the filled dictionary itself as the constructor's stores argument.
			webMethods = container.Resolve<WebMethods>(new ParameterOverride("stores", stores));
		}

		public override void Init(out WebMethodsBase APIMethods)
		{
			APIMethods = webMethods;
			features.RegisterFeature<IStoreRepository>(this);
		}

		public IEnumerable<StoreBase> GetStores()
		{
			return stores.Values;
		}

		public void RegisterStore(StoreBase store)
		{
			stores.Add(store.Id, store);
		}

		public void RegisterStore(Type storeType)
		{
			InstantiateStore(storeType);
		}

		public void RegisterStore<T>() where T : StoreBase, new()
		{
			RegisterStore(typeof(T));
		}

		public override IEnumerable<SettingStore> SettingStores => [settings];

		/// <summary>
		/// Counts configured stores, not successfully created ones.
		/// </summary>
		public override bool HasFrontendContent => settings.Stores.ActiveStores.Count > 0;
		[ScheduleableTask("Update all store entries", "Store")]
		public Task<RunningTask> InstallAllUpdates()
		{
			return webMethods.UpdateEverything();
		}
	}
}
