/*
 * Read-only description of a store: identity, logo, three brand colours, and flags for paid
 * entries, availability and which entry actions it allows.
 */
namespace StorePlugin
{
	public interface IStoreInfo
	{
		string Id { get; }
		string Name { get; }
		string Description { get; }
		string LogoUrl { get; }
		string BrandColor1 { get; }
		string BrandColor2 { get; }
		string BrandColor3 { get; }
		bool HasPaidEntries { get; }
		bool Unavailable { get; }
		bool CanInstall { get; }
		bool CanUninstall { get; }
		bool CanUpdate { get; }
		bool CanEnableDisable { get; }
		bool CanPreview { get; }
	}
}
