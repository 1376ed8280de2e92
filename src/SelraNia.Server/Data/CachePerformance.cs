/*
 * Publishes cache statistics to Windows performance counters, with one counter instance per cache
 * plus a shared "(*) all" instance that aggregates them. Every public method first forwards the
 * same event to the aggregate, unless it is the aggregate, and then updates its own counters. Item
 * counts are set as absolute values per cache but reach the aggregate as deltas, so the aggregate
 * total is the sum over all caches. If the counter category cannot be opened, construction still
 * succeeds and the counter fields stay null.
 */
using System;
using System.Diagnostics;
using SelraNia.Common.Cache;

namespace SelraNia.Server.Data
{
	public class CachePerformance : ICachePerformance
	{
		private const string CATEGORY_NAME = "SelraNia Data Caches";
		private string instanceName;

		private PerformanceCounter totalItems;
		private PerformanceCounter totalRequests;
		private PerformanceCounter totalCompacts;
		private PerformanceCounter hitRate;
		private PerformanceCounter hitRateBase;
		private PerformanceCounter missRate;
		private PerformanceCounter missRateBase;
		private PerformanceCounter invalidRate;
		private PerformanceCounter invalidRateBase;

		public CachePerformance(string instanceName)
		{
			this.instanceName = instanceName;
			try
			{
				initCounters();
			}
			catch (Exception)
			{
				// the counters' category is not installed on this machine
			}
		}

		private void initCounters()
		{
			totalItems = new PerformanceCounter(CATEGORY_NAME, "Total Items in Cache", instanceName, false);
			// Each writable counter is set to zero when it is opened, so this instance starts
			// counting from nothing.
			totalItems.RawValue = 0; // init counter

			totalRequests = new PerformanceCounter(CATEGORY_NAME, "Total Requests", instanceName, false);
			totalRequests.RawValue = 0; // init counter

			totalCompacts = new PerformanceCounter(CATEGORY_NAME, "Total Cache Compacts", instanceName, false);
			totalCompacts.RawValue = 0; // init counter

			hitRate = new PerformanceCounter(CATEGORY_NAME, "Cache Hit Rate", instanceName, false);
			hitRate.RawValue = 0; // init counter

			hitRateBase = new PerformanceCounter(CATEGORY_NAME, "Hit Rate Base", instanceName, false);
			hitRateBase.RawValue = 0; // init counter
			
			missRate = new PerformanceCounter(CATEGORY_NAME, "Miss Rate", instanceName, false);
			missRate.RawValue = 0; // init counter

			missRateBase = new PerformanceCounter(CATEGORY_NAME, "Miss Rate Base", instanceName, false);
			missRateBase.RawValue = 0; // init counter
			
			invalidRate = new PerformanceCounter(CATEGORY_NAME, "Invalid Rate", instanceName, false);
			invalidRate.RawValue = 0; // init counter

			invalidRateBase = new PerformanceCounter(CATEGORY_NAME, "Invalid Rate Base", instanceName, false);
			invalidRateBase.RawValue = 0; // init counter
		}

		/// <summary>
		/// Holds the last count this cache reported; SetCount uses it to turn the new absolute
		/// value into a delta for the aggregate. For example, going from 10 to 15 items adds 5 to
		/// the aggregate.
		/// </summary>
		private int lastCount;
		public void SetCount(int entityCount)
		{
			if(this != global)
				global.adjustCount(entityCount - lastCount);
			lastCount = entityCount;
			totalItems.RawValue = entityCount;
		}

		private void adjustCount(int delta)
		{
			totalItems.IncrementBy(delta); 
		}

		public void IncCompactCount()
		{
			if(this != global)
				global.IncCompactCount();
			totalCompacts.Increment();
		}

		public void IncRequests()
		{

			if(this != global)
				global.IncRequests();

			totalRequests.Increment();
			// Each request advances all three base counters, so hit, miss and invalid counts are
			// each measured against the same request total.
			hitRateBase.Increment();
			missRateBase.Increment();
			invalidRateBase.Increment();
		}

		public void IncMiss()
		{
			if(this != global)
				global.IncMiss();
			missRate.Increment();
		} 

		public void IncHit()
		{
			if(this != global)
				global.IncHit();
			hitRate.Increment();
		}

		public void IncInvalid()
		{
			if(this != global)
				global.IncInvalid();
			invalidRate.Increment();
		}

		

		/// <summary>
		/// The aggregate instance is shared by every cache; when one of its own methods runs, this
		/// equals global, so it does not forward to itself.
		/// </summary>
		private static CachePerformance global = new CachePerformance("(*) all");
	}

}
