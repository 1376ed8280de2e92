using System;
using System.Threading;
using System.Web;
using Microsoft.AspNet.SignalR;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Reporting.Server.Logic;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.SignalR;
using SelraNia.Server.Jobs;
using SelraNia.Server.Logic;

namespace SelraNia.Server
{
	// The web application's start: web/Global.asax names this class. Each start is guarded: one that fails (no SQL
	// Server, ...) is logged and the application still answers.
	public class Global : HttpApplication
	{
		// QueueLogic.QueueOne handles one waiting ABQueue entry a call.
		private static readonly TimeSpan QueueInterval = TimeSpan.FromSeconds(10);
		private static Timer queueTimer;
		private static ReportSchedulerLogic reportScheduler;
		private static ItemSchedulerLogic itemScheduler;
		private static SchedulerLogic recurrentScheduler;

		protected virtual void Application_Start(object sender, EventArgs e)
		{
			// The dashboard hub (its clients at dashboard/signalr, AbHubProxy); its users are seen as the administrator.
			Start("AbDashboardHub", () =>
			{
				GlobalHost.DependencyResolver.Register(typeof(IUserIdProvider), () => new CustomUserIdProvider());
				GlobalHost.ConnectionManager.GetHubContext<AbDashboardHub>();
			});

			// The jobs' host: server settings, the logic registry and the plug-ins of the ABServerPlugIns setting.
			Start("ServerJob.InitServer", () => new RecurrentItemJob().InitServer());

			// The schedulers run ScheduledReportJob / ScheduledCrossViewReportJob (QRTZ_SR_), ScheduledItemJob and
			// RecurrentItemJob (QRTZ_RT_); their Initialize/Start/Stop ask for an impersonating session.
			RunImpersonated(() =>
			{
				Start("ReportSchedulerLogic", () => { reportScheduler = new ReportSchedulerLogic(); reportScheduler.Initialize(); reportScheduler.Start(); });
				Start("ItemSchedulerLogic", () => { itemScheduler = new ItemSchedulerLogic(); itemScheduler.Initialize(); itemScheduler.Start(); });
				Start("SchedulerLogic", () => { recurrentScheduler = SchedulerLogic.Instance; recurrentScheduler.Initialize(); recurrentScheduler.Start(); });
			});

			// The worker of the deferred view operations (AddSubItemsToView, UpdateFieldInView, view copies, ...).
			queueTimer = new Timer(RunQueue, null, QueueInterval, Timeout.InfiniteTimeSpan);
		}

		protected virtual void Application_End(object sender, EventArgs e)
		{
			if (queueTimer != null)
			{
				queueTimer.Dispose();
			}
			RunImpersonated(() =>
			{
				Start("Stop ReportSchedulerLogic", () => { if (reportScheduler != null) reportScheduler.Stop(); });
				Start("Stop ItemSchedulerLogic", () => { if (itemScheduler != null) itemScheduler.Stop(); });
				Start("Stop SchedulerLogic", () => { if (recurrentScheduler != null) recurrentScheduler.Stop(); });
			});
		}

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

		// As the system user (principal 1), impersonating.
		private static void RunImpersonated(Action action)
		{
			CommonSessionInfo.SetThreadSession(new CommonSessionInfo(1, 1) { Impersonate = true });
			try
			{
				action();
			}
			finally
			{
				CommonSessionInfo.SetThreadSession(null);
			}
		}

		private static void RunQueue(object state)
		{
			try
			{
				QueueLogic.Modal.QueueOne();
			}
			catch (Exception ex)
			{
				Log.ServerLog.Error("QueueLogic.QueueOne failed", ex);
			}
			finally
			{
				try
				{
					queueTimer.Change(QueueInterval, Timeout.InfiniteTimeSpan);
				}
				catch (ObjectDisposedException)
				{
					// the application ends
				}
			}
		}
	}
}
