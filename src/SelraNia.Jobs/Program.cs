using System;
using System.Threading;
using SelraNia.Common.Logging;

namespace SelraNia.Jobs
{
	// The jobs host (mono SelraNia.Jobs.exe): the process beside the dashboard and the admin console that runs the
	// scheduled jobs, the queue worker, the transfer queue and the archive moves. The jobs act as the administrator
	// (PrincipalInfo.IsApplicationAdministrator, a process-wide flag), so they run here and not in a web application.
	// Runs until Ctrl-C or a kill.
	public static class Program
	{
		public static int Main(string[] args)
		{
			var stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (sender, e) =>
			{
				e.Cancel = true;
				stop.Set();
			};

			var host = new JobsHost();
			host.Start();
			Console.WriteLine("SelraNia.Jobs started; log: " + Log.GetLogPath());

			stop.WaitOne();
			host.Stop();
			Console.WriteLine("SelraNia.Jobs stopped");
			return 0;
		}
	}
}
