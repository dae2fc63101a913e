namespace CalleLix.ZALDETOR.Caching
{
	/// <summary>
	/// A generic cache namespace. Items in Caches have an Age.
	/// </summary>
	public interface ICache
	{
		/// <summary>
		/// Adds a <see cref="ICacheEntry">Cached Item</see> to the cache.
		/// This method does not release/dispose any old values if 
		/// data already exists.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="data"></param>
		void Add(object key, object data);

		/// <summary>
		/// Removes a <see cref="ICacheEntry">Cached Item</see> identifiede by name.
		/// </summary>
		/// <param name="key"></param>
		void Remove(object key);

		/// <summary>
		/// Try to get a cache value. 
		/// Returns false if no such value is present.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		bool Find(object key, out object data);

		/// <summary>
		/// Returns false when the item is not found
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		bool Exists(object key);

		/// <summary>
		/// Guarentees that all elements will be gone when this method returns.
		/// </summary>
		void Flush();
	}

	/// <summary>
	/// An Entry in <see cref="ICache"/>
	/// </summary>
	public interface ICacheEntry
	{
		/// <summary>
		/// This method is used by <see cref="ICache"/> to determine 
		/// the disposition of an item.
		/// </summary>
		/// <param name="tcEnvironment">Time of day specific to this cache environment</param>
		/// <returns></returns>
		bool IsOld(int tcEnvironment);
	}
}
