namespace SelraNia.Shared.Web.Common.Entities
{
	// The older name of the server's entity cache: the same entries as EntityBaseCache<T>.
	public static class GlobalCache<T>
	{
		/// <summary>
		/// Adds nothing of its own: a missing key or a null item behaves as it does in
		/// EntityBaseCache&lt;T&gt;.
		/// </summary>
		public static T GetItem(object key)
		{
			return EntityBaseCache<T>.GetItem(key);
		}

		public static void SaveItem(object key, T item)
		{
			EntityBaseCache<T>.SaveItem(key, item);
		}

		public static void RemoveItem(object key)
		{
			EntityBaseCache<T>.RemoveItem(key);
		}
	}
}
