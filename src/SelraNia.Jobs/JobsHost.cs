using System;
using System.Collections.Generic;
using System.Threading;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Reporting.Server.Logic;
using SelraNia.Server.Archive;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Jobs;
using SelraNia.Server.Logic;

namespace SelraNia.Jobs
{
	// The jobs host's starts and workers. A start that fails (the database is not ready, ...) is logged and tried again
	// every RetryInterval until it succeeds; a worker's run that fails is logged and the worker runs again at its next
	// time. Nothing here ends the process.
	public class JobsHost
	{
		private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);
		// QueueLogic.QueueOne handles one waiting ABQueue row a call.
		private static readonly TimeSpan QueueInterval = TimeSpan.FromSeconds(10);
		private static readonly TimeSpan TransferInterval = TimeSpan.FromSeconds(10);
		// ArchiveLogic's moves: once a day (AutoArchivePeriod counts in days), the first a minute after the start.
		private static readonly TimeSpan ArchiveInterval = TimeSpan.FromDays(1);
		private static readonly TimeSpan ArchiveFirst = TimeSpan.FromMinutes(1);

		private readonly List<KeyValuePair<string, Action>> pending = new List<KeyValuePair<string, Action>>();
		private readonly List<Timer> timers = new List<Timer>();
		private readonly Dictionary<string, string> lastErrors = new Dictionary<string, string>();
		private Timer retryTimer;
		private ReportSchedulerLogic reportScheduler;
		private ItemSchedulerLogic itemScheduler;

		public void Start()
		{
			// Server settings, the logic registry and the plug-ins of the ABServerPlugIns setting (once a process).
			Run("ServerJob.InitServer", () => new RecurrentItemJob().InitServer());

			// The schedulers run ScheduledReportJob / ScheduledCrossViewReportJob (QRTZ_SR_), ScheduledItemJob and
			// RecurrentItemJob (QRTZ_RT_: ItemSchedulerLogic's Quartz instance, which SchedulerLogic shares);
			// their Initialize/Start/Stop ask for an impersonating session.
			Pending("ReportSchedulerLogic", () =>
			{
				var scheduler = new ReportSchedulerLogic();
				RunImpersonated(() => { scheduler.Initialize(); scheduler.Start(); });
				reportScheduler = scheduler;
			});
			Pending("ItemSchedulerLogic", () =>
			{
				var scheduler = new ItemSchedulerLogic();
				RunImpersonated(() => { scheduler.Initialize(); scheduler.Start(); });
				itemScheduler = scheduler;
			});
			StartPending(null);

			// The deferred view operations (AddSubItemsToView, UpdateFieldInView, view copies, ...).
			Every("QueueLogic.QueueOne", QueueInterval, QueueInterval, () => QueueLogic.Modal.QueueOne());
			// The admin console's user transfers (ABTransferQueue).
			Every("Transfer queue", TransferInterval, TransferInterval, TransferQueueWorker.ProcessNew);
			// ArchiveLogic's moves, where the ArchiveEnabled server setting is on.
			Every("Archive", ArchiveFirst, ArchiveInterval, MoveToArchive);
		}

		public void Stop()
		{
			lock (timers)
			{
				timers.ForEach(t => t.Dispose());
				timers.Clear();
				if (retryTimer != null)
				{
					retryTimer.Dispose();
				}
			}
			RunImpersonated(() =>
			{
				Run("Stop ReportSchedulerLogic", () => { if (reportScheduler != null) reportScheduler.Stop(); });
				Run("Stop ItemSchedulerLogic", () => { if (itemScheduler != null) itemScheduler.Stop(); });
			});
		}

		private static void MoveToArchive()
		{
			if (!SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false))
			{
				return;
			}
			ArchiveLogic.Modal.MoveCloseItemsToArchiveFolder();
			ArchiveLogic.Modal.MoveToArchive();
		}

		private void Pending(string name, Action start)
		{
			pending.Add(new KeyValuePair<string, Action>(name, start));
		}

		// Runs the starts not done yet; while some are left, again after RetryInterval.
		private void StartPending(object state)
		{
			List<KeyValuePair<string, Action>> starts;
			lock (pending)
			{
				starts = new List<KeyValuePair<string, Action>>(pending);
			}
			foreach (KeyValuePair<string, Action> start in starts)
			{
				if (Run(start.Key, start.Value))
				{
					lock (pending)
					{
						pending.Remove(start);
					}
				}
			}
			lock (timers)
			{
				if (pending.Count > 0)
				{
					Log.ServerLog.Info("Jobs host: " + pending.Count + " start(s) tried again in " + RetryInterval.TotalSeconds + " s");
					Console.WriteLine("Jobs host: " + pending.Count + " start(s) tried again in " + RetryInterval.TotalSeconds + " s");
					if (retryTimer == null)
					{
						retryTimer = new Timer(StartPending, null, RetryInterval, Timeout.InfiniteTimeSpan);
					}
					else
					{
						retryTimer.Change(RetryInterval, Timeout.InfiniteTimeSpan);
					}
				}
			}
		}

		// A worker: runs first after due, then interval after each run ends.
		private void Every(string name, TimeSpan due, TimeSpan interval, Action work)
		{
			Timer timer = null;
			timer = new Timer(state =>
			{
				try
				{
					Run(name, work, false);
				}
				finally
				{
					// a timer thread keeps no session from the last row
					CommonSessionInfo.SetThreadSession(null);
					lock (timers)
					{
						if (timers.Contains(timer))
						{
							timer.Change(interval, Timeout.InfiniteTimeSpan);
						}
					}
				}
			});
			lock (timers)
			{
				timers.Add(timer);
				timer.Change(due, Timeout.InfiniteTimeSpan);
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

		private bool Run(string name, Action action, bool logDone = true)
		{
			try
			{
				action();
				lock (lastErrors)
				{
					lastErrors.Remove(name);
				}
				if (logDone)
				{
					Log.ServerLog.Info(name + ": done");
					Console.WriteLine(name + ": done");
				}
				return true;
			}
			catch (Exception ex)
			{
				// the whole error once; while the same error comes back, its message only
				// (its first line: SqlClient repeats the connection error a varying number of times)
				string text = ex.GetBaseException().Message.Split(new[] { '\r', '\n' }, 2)[0];
				bool again;
				lock (lastErrors)
				{
					string last;
					again = lastErrors.TryGetValue(name, out last) && last == text;
					lastErrors[name] = text;
				}
				if (again)
				{
					Log.ServerLog.Error(name + ": failed again: " + text);
				}
				else
				{
					Log.ServerLog.Error(name + ": failed", ex);
					Console.WriteLine(name + ": failed: " + text);
				}
				return false;
			}
		}
	}
}
