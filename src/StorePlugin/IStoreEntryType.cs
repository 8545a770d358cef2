/*
 * Read-only identifier, name and description for a kind of store entry.
 */
namespace StorePlugin
{
	public interface IStoreEntryType
	{
		string Id { get; }
		string Name { get; }
		string Description { get; }
	}
}
