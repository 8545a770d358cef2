/*
 * Shared entry type with empty id, name and description, which WebMethods passes to every store
 * lookup.
 */
using System.ComponentModel;

namespace StorePlugin
{
	public class EmptyStoreEntryType : IStoreEntryType
	{
		public static EmptyStoreEntryType Instance { get; } = new EmptyStoreEntryType();

		public string Id => string.Empty;

		public string Name => string.Empty;
		public string Description => string.Empty;
	}

}
