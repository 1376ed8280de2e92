using System;
using System.IO;
using SelraNia.Common.Logging;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Every job writes its trace through Log.GetLog() to the file Log.SetLogPath (or the LogFile setting) names.
	public class LoggingTests
	{
		[Fact]
		public void Entries_GoToTheSetFile_WithTheWrapperTextOnlyWhileItsBlockIsOpen()
		{
			string path = Path.Combine(Path.GetTempPath(), "selrania-test-" + Guid.NewGuid().ToString("N"), "server.log");
			Log.SetLogPath(path);
			try
			{
				Log.InnerLog log = Log.GetLog();
				using (log.AddWrapperText("[report 7]"))
				{
					using (log.AddWrapperText("[user {0}]", 42))
					{
						log.Error("inner entry");
					}
					log.Error("outer entry");
				}
				log.Error("plain entry");

				string[] lines = File.ReadAllLines(path);
				Assert.Contains(lines, l => l.EndsWith("[report 7] [user 42] inner entry"));
				Assert.Contains(lines, l => l.EndsWith("- [report 7] outer entry"));
				Assert.Contains(lines, l => l.EndsWith("- plain entry"));
			}
			finally
			{
				Log.SetLogPath(null);
				Directory.Delete(Path.GetDirectoryName(path), true);
			}
		}

		// A job's log call never breaks the job: a format that does not fit its arguments still writes the entry.
		[Fact]
		public void BadFormat_StillWritesTheEntry()
		{
			string path = Path.Combine(Path.GetTempPath(), "selrania-test-" + Guid.NewGuid().ToString("N") + ".log");
			Log.SetLogPath(path);
			try
			{
				Log.GetLog().ErrorFormat("job {0} failed in {1}", "SendReport");
				Assert.Contains("job {0} failed in {1} SendReport", File.ReadAllText(path));
			}
			finally
			{
				Log.SetLogPath(null);
				File.Delete(path);
			}
		}
	}
}
