using System;
using System.Threading;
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
	// The web application's starts: the dashboard hub, the jobs' host, the schedulers and the queue worker.
	public partial class Global
	{
		// QueueLogic.QueueOne handles one waiting ABQueue entry a call.
		private static readonly TimeSpan QueueInterval = TimeSpan.FromSeconds(10);
		private static Timer queueTimer;
		private static ReportSchedulerLogic reportScheduler;
		private static ItemSchedulerLogic itemScheduler;
		private static SchedulerLogic recurrentScheduler;

		partial void StartJobs()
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

		partial void StopJobs()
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
