/*
 * Lists registered stores and registers one by instance, by Type, or by a generic type.
 */
using System;
using System.Collections.Generic;

namespace StorePlugin
{
	public interface IStoreRepository
	{
		IEnumerable<StoreBase> GetStores();

		void RegisterStore(StoreBase store);

		void RegisterStore(Type storeType);

		/// <summary>
		/// The new() constraint lets an implementation create the store itself from T.
		/// </summary>
		void RegisterStore<T>() where T : StoreBase, new();
	}
}
