/*
 * Read-only store category data: identifier, display text, and an icon given by URL or name.
 */
namespace StorePlugin
{
	public interface IStoreCategory
	{
		string Id { get; }
		string Name { get; }
		string Description { get; }
		string IconUrl { get; }
		string IconName { get; }
	}
}
