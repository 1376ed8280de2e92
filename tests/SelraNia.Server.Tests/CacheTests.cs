using System.Collections.Generic;
using System.Threading;
using SelraNia.Common.Utilities;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The user's rights (AccessControlCache), principals by e-mail and frontier search results are kept in a CacheSizeTimeout.
	public class CacheTests
	{
		private class RightsCache : CacheSizeTimeout<long, string>
		{
			public readonly List<long> Reads = new List<long>();

			public RightsCache()
				: base(5, 2)
			{
			}

			protected override string GetValueOfKey(long key)
			{
				Reads.Add(key);
				return "rights of " + key;
			}
		}

		[Fact]
		public void MissingValueIsReadOnce_AndAFullCacheDropsTheLeastRecentlyRead()
		{
			RightsCache cache = new RightsCache();
			foreach (long userID in new long[] { 1, 2, 1, 3 })
			{
				Assert.Equal("rights of " + userID, cache.GetValue(userID));
				Thread.Sleep(5);
			}

			Assert.Equal(new long[] { 1, 2, 3 }, cache.Reads);
			Assert.Equal(2, cache.Count);
			Assert.True(cache.ContainsKey(1));
			Assert.False(cache.ContainsKey(2));
		}
	}
}
