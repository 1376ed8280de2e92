/*
 * Tracks command pool activity in performance counters, with one instance per pool plus a shared
 * "(*) all" aggregate; each event is forwarded to the aggregate before the pool's own counters
 * change. Released Commands rises on release and falls on reuse or collection. Active Commands
 * rises with each request and falls on release.
 */
using System.DirectoryServices;
using System.Diagnostics;

namespace SelraNia.Server.Data
{
	public class CommandPoolPerformance
	{
		private const string CATEGORY_NAME = "SelraNia Command Pools";
		private string instanceName;

		private PerformanceCounter releasedCommands;
		private PerformanceCounter totalRequests;
		private PerformanceCounter totalGCed;
		private PerformanceCounter totalReused;
		private PerformanceCounter activeCommands;
		private PerformanceCounter reuseRate;
		private PerformanceCounter reuseRateBase;

		/// <summary>
		/// Errors from initCounters are not caught here, so a missing counter category makes
		/// construction throw.
		/// </summary>
		private CommandPoolPerformance(string instanceName)
		{
			this.instanceName = instanceName;
			initCounters();
		}

		internal CommandPoolPerformance(CommandPool pool) : this(pool.Name)
		{			
		}

		private void initCounters()
		{
			releasedCommands = new PerformanceCounter(CATEGORY_NAME, "Released Commands", instanceName, false);
			releasedCommands.RawValue = 0; // init counter

			totalRequests = new PerformanceCounter(CATEGORY_NAME, "Total Requests", instanceName, false);
			totalRequests.RawValue = 0; // init counter
		
			totalGCed = new PerformanceCounter(CATEGORY_NAME, "Total GCed", instanceName, false);
			totalGCed.RawValue = 0; // init counter
		
			totalReused = new PerformanceCounter(CATEGORY_NAME, "Total Reused", instanceName, false);
			totalReused.RawValue = 0; // init counter
		
			activeCommands = new PerformanceCounter(CATEGORY_NAME, "Active Commands", instanceName, false);
			activeCommands.RawValue = 0; // init counter

			reuseRate = new PerformanceCounter(CATEGORY_NAME, "Reuse Rate", instanceName, false);
			reuseRate.RawValue = 0; // init counter

			reuseRateBase = new PerformanceCounter(CATEGORY_NAME, "Reuse Rate Base", instanceName, false);
			reuseRateBase.RawValue = 0; // init counter
		}

		public void CommandReleased()
		{
			if(this != globalPerf)
				globalPerf.CommandReleased();
			releasedCommands.Increment();
			activeCommands.Decrement();
		}

		public void EndRequest()
		{
			
			if(this != globalPerf)
				globalPerf.EndRequest();

			totalRequests.Increment();
			reuseRateBase.Increment();

			activeCommands.Increment();
		}

		public void CommandWasGCed()
		{
			if(this != globalPerf)
				globalPerf.CommandWasGCed();
			totalGCed.Increment();
			releasedCommands.Decrement();
		}

		/// <summary>
		/// A reuse also counts as a request. For a pool instance, EndRequest is called here and
		/// forwards to the aggregate, so both instances record one request, one fewer released
		/// command and one more reuse. The aggregate never calls EndRequest from this method, so
		/// the request is not counted twice.
		/// </summary>
		public void ReuseCommand()
		{
			if(this != globalPerf)
			{
				globalPerf.ReuseCommand();
				EndRequest();
			}

			releasedCommands.Decrement();
			totalReused.Increment();
			reuseRate.Increment();
		}

		private static CommandPoolPerformance globalPerf = new CommandPoolPerformance("(*) all");
	}
}
