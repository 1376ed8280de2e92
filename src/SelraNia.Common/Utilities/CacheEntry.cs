using System;

namespace SelraNia.Common.Utilities
{
	/// <summary>A value kept in a CacheSizeTimeout, with the time it was stored and last read.</summary>
	public class CacheEntry<TValue>
	{
		public CacheEntry(TValue value)
		{
			Value = value;
			Created = DateTime.UtcNow;
			LastAccess = Created;
		}

		public TValue Value { get; set; }
		public DateTime Created { get; private set; }
		public DateTime LastAccess { get; set; }
	}
}
