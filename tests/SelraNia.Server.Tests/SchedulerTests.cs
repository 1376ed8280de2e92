using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Quartz;
using SelraNia.Common.JobScheduler;
using SelraNia.Reporting.Server.Logic;
using SelraNia.Server.Jobs;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.JobScheduler.Recurrences;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Scheduled reports and recurring items: ReportSchedulerLogic / ItemSchedulerLogic add jobs to SchedulerFactory's
	// scheduler, which runs each job's Execute at the times its Recurrence gives.
	public class SchedulerTests
	{
		// As ReportSchedulerLogic.Add and LoadReportJobs (SaveScheduledReport, GetScheduledReports): a scheduled report
		// is kept with its format, recipients and recurrence, under its user and report.
		[Fact]
		public void ScheduledReport_IsStoredAndLoadedBackWithItsRecipients()
		{
			Scheduler scheduler = SchedulerFactory.CreateScheduler(null, SchedulerType.Reports);
			ScheduledReportJob job = new ScheduledReportJob(3, 3, 55)
			{
				Format = ExportFormat.PDF,
				UserIdsToSend = new List<long> { 8, 9 },
				EmailsToSend = new List<string> { "boss@example.com" },
				ReportDelegatesIDs = new List<long>(),
				UserNamesToSend = new List<string>(),
				ReportDelegatesNames = new List<string>(),
				SendReportToTaskRecipientsType = "CC"
			};
			WeeklyRecurrence recurrence = new WeeklyRecurrence
			{
				Weekdays = new List<DayOfWeek> { DayOfWeek.Sunday },
				RepeatEvery = 1,
				StartDate = DateTime.Today.AddDays(1),
				StartTime = new TimeSpan(6, 0, 0)
			};
			scheduler.Add(job, Recurrence.CreateFrom(recurrence));
			try
			{
				ScheduledJob stored = Assert.Single(scheduler.LoadEntityJobs<ScheduledReportJob>(3, 55));
				ScheduledReportJob loaded = Assert.IsType<ScheduledReportJob>(stored.Job);
				Assert.Equal(ExportFormat.PDF, loaded.Format);
				Assert.Equal(new long[] { 8, 9 }, loaded.UserIdsToSend);
				Assert.Equal("boss@example.com", Assert.Single(loaded.EmailsToSend));
				Assert.Equal("CC", loaded.SendReportToTaskRecipientsType);
				Assert.Equal(DayOfWeek.Sunday, Assert.Single(((WeeklyRecurrence)stored.Recurrence).Weekdays));
				Assert.Empty(scheduler.LoadEntityJobs<ScheduledReportJob>(4, 55));
			}
			finally
			{
				scheduler.RemoveEntityJobs<ScheduledReportJob>(3, 55);
				scheduler.Stop();
			}
		}

		// SaveScheduledReport as ReportSchedulerLogic takes it (over the in-memory scheduler: the tests have no connection string):
		// user 5 schedules a report for himself and for 7, whom he acts for as a full manager, not for another user (8); a call of no
		// user (the jobs host's transfer queue, TrandferUserScheduledReports) for any user.
		[Fact]
		public void ScheduledReport_IsAddedForTheUserAndWhomHeActsFor_NotForAnotherUser()
		{
			Scheduler scheduler = SchedulerFactory.CreateScheduler(null, SchedulerType.Reports);
			ReportSchedulerLogic logic = (ReportSchedulerLogic)FormatterServices.GetUninitializedObject(typeof(ReportSchedulerLogic));
			typeof(ReportSchedulerLogic).GetField("_scheduler", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(logic, scheduler);
			Func<long, ReportDetails> details = userId => new ReportDetails
			{
				ReportJob = new ScheduledReportJob(userId, userId, 56) 
				{
					UserIdsToSend = new List<long>(), EmailsToSend = new List<string>(), ReportDelegatesIDs = new List<long>(),
					UserNamesToSend = new List<string>(), ReportDelegatesNames = new List<string>(), SendReportToTaskRecipientsType = "TO"
				},
				Recurrence = new WeeklyRecurrence { Weekdays = new List<DayOfWeek> { DayOfWeek.Monday }, RepeatEvery = 1, StartDate = DateTime.Today.AddDays(1), StartTime = new TimeSpan(6, 0, 0) }
			};
			DashboardCall call = new DashboardCall();
			call.Delegates.Add(new DelegateItem { ID = 7, UserType = 1 });
			Exception refused = null, refusedLoad = null;
			try
			{
				call.Run(context =>
				{
					logic.Add(details(DashboardCall.UserID));
					logic.Add(details(7));
					refused = Record.Exception(() => logic.Add(details(8)));
					refusedLoad = Record.Exception(() => logic.LoadAllUserReportJobs(8));
				}, "Key=SaveScheduledReport");

				Assert.Equal("Insufficient permissions.", refused?.Message);
				Assert.Equal("Insufficient permissions.", refusedLoad?.Message);
				Assert.Single(scheduler.LoadEntityJobs<ScheduledReportJob>(DashboardCall.UserID, 56));
				Assert.Single(scheduler.LoadEntityJobs<ScheduledReportJob>(7, 56));
				Assert.Empty(scheduler.LoadEntityJobs<ScheduledReportJob>(8, 56));

				logic.Add(details(8));
				Assert.Single(scheduler.LoadEntityJobs<ScheduledReportJob>(8, 56));
			}
			finally
			{
				foreach (long userId in new long[] { DashboardCall.UserID, 7, 8 })
				{
					scheduler.RemoveEntityJobs<ScheduledReportJob>(userId, 56);
				}
				scheduler.Stop();
			}
		}

		// The SQL keeps one NEXT_FIRE_TIME per job (ScheduledItemsModal), so a report every other week on Monday
		// and Wednesday, four times in all, is one trigger named as the job, moved on after each run (QuartzJobRunner).
		[Fact]
		public void EveryOtherWeekOnTwoDays_IsOneTriggerMovedOnAfterEachRun_UntilItsOccurrences()
		{
			DateTime today = DateTime.Today;
			DateTime monday = today.AddDays(7 + ((int)DayOfWeek.Monday - (int)today.DayOfWeek + 7) % 7);
			WeeklyRecurrence recurrence = new WeeklyRecurrence
			{
				Weekdays = new List<DayOfWeek> { DayOfWeek.Wednesday, DayOfWeek.Monday },
				RepeatEvery = 2,
				Occurrences = 4,
				StartDate = monday,
				StartTime = new TimeSpan(9, 30, 0)
			};
			JobKey key = new JobKey("report", "group");

			List<DateTime> times = new List<DateTime>();
			for (ITrigger trigger = RecurrenceTriggers.BuildOne(key, recurrence); trigger != null && times.Count < 10; )
			{
				Assert.Equal("report", trigger.Key.Name);
				DateTimeOffset fire = trigger.GetFireTimeAfter(trigger.StartTimeUtc.AddSeconds(-1)).Value;
				times.Add(fire.LocalDateTime);
				trigger = RecurrenceTriggers.Next(key, recurrence, fire, trigger.EndTimeUtc);
			}

			DateTime first = monday.AddHours(9.5);
			Assert.Equal(new[] { first, first.AddDays(2), first.AddDays(14), first.AddDays(16) }, times);
		}

		// A monthly schedule on a weekday every 3 months from October goes on into the next year: October, January, April, July.
		[Fact]
		public void EveryThreeMonthsOnTheFirstMondayFromOctober_FiresEveryThirdMonthAcrossTheYear()
		{
			int year = DateTime.Today.Year + 1;
			MonthlyRecurrence recurrence = new MonthlyRecurrence
			{
				Weekday = DayOfWeek.Monday,
				DayNumber = 1,
				RepeatEvery = 3,
				StartDate = new DateTime(year, 10, 1),
				StartTime = new TimeSpan(8, 0, 0)
			};

			List<ITrigger> triggers = RecurrenceTriggers.Build(new JobKey("quarterly", "group"), recurrence);
			List<DateTime> times = RecurrenceTriggers.GetFireTimes(triggers, 4).Select(t => t.Value.LocalDateTime).ToList();

			Func<int, int, DateTime> firstMonday = (y, m) => Enumerable.Range(1, 7).Select(d => new DateTime(y, m, d, 8, 0, 0))
				.First(d => d.DayOfWeek == DayOfWeek.Monday);
			Assert.Equal(new[] { firstMonday(year, 10), firstMonday(year + 1, 1), firstMonday(year + 1, 4), firstMonday(year + 1, 7) }, times);
		}

		// A weekly schedule whose end date has passed never fires again: no trigger, and no error.
		[Fact]
		public void WeeklyScheduleEndedInThePast_HasNoTrigger()
		{
			WeeklyRecurrence recurrence = new WeeklyRecurrence
			{
				Weekdays = new List<DayOfWeek> { DayOfWeek.Monday },
				RepeatEvery = 1,
				StartDate = DateTime.Today.AddDays(-30),
				EndDate = DateTime.Today.AddDays(-10),
				StartTime = new TimeSpan(9, 0, 0)
			};

			Assert.Null(RecurrenceTriggers.BuildOne(new JobKey("weekly", "group"), recurrence));
		}

		// ScheduledItemsModal's "Monthly": the start's day of the month, each month; a short month gives its last day.
		[Fact]
		public void MonthlyOnThe31st_FiresOnEachMonthsLastDayWhenShorter()
		{
			DateTime start = new DateTime(DateTime.Today.Year + 1, 1, 31);
			MonthlyRecurrence recurrence = new MonthlyRecurrence
			{
				DayNumber = 31,
				RepeatEvery = 1,
				StartDate = start,
				StartTime = new TimeSpan(8, 0, 0)
			};

			List<ITrigger> triggers = RecurrenceTriggers.Build(new JobKey("monthly", "group"), recurrence);
			List<DateTime> times = RecurrenceTriggers.GetFireTimes(triggers, 4).Select(t => t.Value.LocalDateTime).ToList();

			int year = start.Year;
			Assert.Equal(new[]
			{
				new DateTime(year, 1, 31, 8, 0, 0),
				new DateTime(year, 2, DateTime.DaysInMonth(year, 2), 8, 0, 0),
				new DateTime(year, 3, 31, 8, 0, 0),
				new DateTime(year, 4, 30, 8, 0, 0)
			}, times);
		}
	}
}
