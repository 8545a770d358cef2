/*
 * Three IStoreCategory implementations: StoreCategory and StoreCategoryVM carry the same five
 * string fields, all defaulting to empty, with constructors that take Name before Id and leave
 * IconUrl empty. StoreCategoryVM.CreateFrom copies any IStoreCategory into a concrete
 * StoreCategoryVM. EmptyStoreCategory is a shared instance whose fields are all empty.
 */
using System.ComponentModel;

namespace StorePlugin
{
	public class StoreCategory : IStoreCategory
	{
		public string Id { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public string IconUrl { get; set; } = string.Empty;
		public string IconName { get; set; } = string.Empty;

		public StoreCategory() { }

		/// <summary>
		/// Arguments are positional as Name, Id, IconName, so swapping the first two gives a
		/// category whose display name is its id.
		/// </summary>
		public StoreCategory(string Name, string Id, string IconName, string Description = "")
		{
			this.Name = Name;
			this.Id = Id;
			this.IconName = IconName;
			this.Description = Description;
		}

	}

	public class StoreCategoryVM : IStoreCategory
	{
		public string Id { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public string IconUrl { get; set; } = string.Empty;
		public string IconName { get; set; } = string.Empty;

		public StoreCategoryVM() { }

		public StoreCategoryVM(string Name, string Id, string IconName, string Description = "")
		{
			this.Name = Name;
			this.Id = Id;
			this.IconName = IconName;
			this.Description = Description;
		}

		/// <summary>
		/// Copies field by field, so the result does not follow later changes to the source's
		/// properties.
		/// </summary>
		public static StoreCategoryVM CreateFrom(IStoreCategory storeCategory)
		{
			return new StoreCategoryVM()
			{
				Id = storeCategory.Id,
				Name = storeCategory.Name,
				Description = storeCategory.Description,
				IconUrl = storeCategory.IconUrl,
				IconName = storeCategory.IconName
			};
		}
	}

	public class EmptyStoreCategory : IStoreCategory
	{
		public static EmptyStoreCategory Instance { get; } = new EmptyStoreCategory();

		public string Id => string.Empty;
		public string Name => string.Empty;

		public string Description => string.Empty;
		public string IconUrl => string.Empty;
		public string IconName => string.Empty;
	}

}
