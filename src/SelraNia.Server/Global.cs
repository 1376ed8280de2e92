using System;
using System.Web;
using SelraNia.Common.Logging;

namespace SelraNia.Server
{
	// The web application's start: web/Global.asax names this class. The starts themselves are in Global.Jobs.cs.
	public partial class Global : HttpApplication
	{
		protected virtual void Application_Start(object sender, EventArgs e)
		{
			StartJobs();
		}

		partial void StartJobs();

		// Each start is guarded: one that fails (no SQL Server, ...) is logged and the application still answers.
		protected static void Start(string name, Action start)
		{
			try
			{
				start();
				Log.ServerLog.Info(name + ": done");
			}
			catch (Exception ex)
			{
				Log.ServerLog.Error(name + ": failed", ex);
			}
		}
	}
}
