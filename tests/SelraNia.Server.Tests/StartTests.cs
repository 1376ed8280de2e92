using System;
using System.IO;
using SelraNia.Common.Logging;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Application_Start runs each start (schedulers, queue worker, plug-ins) through Global.Start: one that fails is logged
	// and the application still starts the others.
	public class StartTests
	{
		private class StartingApplication : Global
		{
			public static void Run(string name, Action start)
			{
				Start(name, start);
			}
		}

		[Fact]
		public void FailingStart_IsLoggedAndTheNextOneStillRuns()
		{
			string path = Path.Combine(Path.GetTempPath(), "selrania-test-" + Guid.NewGuid().ToString("N") + ".log");
			bool nextRan = false;
			Log.SetLogPath(path);
			try
			{
				StartingApplication.Run("Report scheduler", () => { throw new InvalidOperationException("no SQL Server"); });
				StartingApplication.Run("Queue worker", () => nextRan = true);

				string log = File.ReadAllText(path);
				Assert.True(nextRan);
				Assert.Contains("Report scheduler: failed", log);
				Assert.Contains("no SQL Server", log);
				Assert.Contains("Queue worker: done", log);
			}
			finally
			{
				Log.SetLogPath(null);
				File.Delete(path);
			}
		}
	}
}
