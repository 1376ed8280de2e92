using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Quartz;
using SelraNia.Common.JobScheduler;
using SelraNia.Server.Jobs;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.JobScheduler.Recurrences;
using SelraNia.Shared.Web.Common.Entities.Enums;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Scheduled reports and recurring items: ReportSchedulerLogic / ItemSchedulerLogic add jobs to SchedulerFactory's
	// scheduler, which runs each job's Execute at the times its Recurrence gives.
	public class SchedulerTests
	{
		public class RecordingJob : Job
		{
			public static readonly List<RecordingJob> Runs = new List<RecordingJob>();
			public static readonly ManualResetEventSlim Ran = new ManualResetEventSlim();

			public string RunName;
			public IDictionary RunData;

			public override bool Execute(string JobName, IDictionary data, DateTime? NextFierTimeUTC)
			{
				RunName = JobName;
				RunData = data;
				lock (Runs)
				{
					Runs.Add(this);
				}
				Ran.Set();
				return true;
			}

			protected override CJob CreateBlankCJob()
			{
				return null;
			}
		}

		// As ReportSchedulerLogic.SaveCrossViewReportJob: a one-time run shortly after now.
		[Fact]
		public void OneTimeJob_RunsWithItsStoredData()
		{
			Scheduler scheduler = SchedulerFactory.CreateScheduler(null, SchedulerType.Reports);
			scheduler.Start();
			try
			{
				DateTime at = DateTime.Now.AddSeconds(1);
				WeeklyRecurrence recurrence = new WeeklyRecurrence
				{
					Weekdays = new List<DayOfWeek> { at.DayOfWeek },
					RepeatEvery = 0,
					Occurrences = 1,
					StartDate = at.Date,
					StartTime = at.TimeOfDay
				};
				RecordingJob job = new RecordingJob { EntityName = "CrossViewReport", UserId = 3, DelegateId = 4, EntityId = 77 };
				scheduler.Add(job, Recurrence.CreateFrom(recurrence));

				Assert.True(RecordingJob.Ran.Wait(TimeSpan.FromSeconds(20)), "the job did not run");
				RecordingJob run;
				lock (RecordingJob.Runs)
				{
					run = RecordingJob.Runs.Single();
				}
				Assert.NotSame(job, run);
				Assert.Equal(job.Name, run.RunName);
				Assert.Equal(77, run.EntityId);
				Assert.Equal(3, run.UserId);
				Assert.Equal(4, run.DelegateId);
				Assert.Equal("CrossViewReport", run.EntityName);
				Assert.Equal("77", run.RunData[Job.ENTITY_ID_KEY]);
			}
			finally
			{
				scheduler.Stop();
			}
		}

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
				Assert.NotNull(scheduler.GetNextFireTimeUtc(job.Name));
				Assert.Empty(scheduler.LoadEntityJobs<ScheduledReportJob>(4, 55));
			}
			finally
			{
				scheduler.RemoveEntityJobs<ScheduledReportJob>(3, 55);
				scheduler.Stop();
			}
		}

		// A weekly report on Monday and Wednesday, five times in all.
		[Fact]
		public void WeeklyRecurrence_FiresOnItsDaysUntilItsOccurrences()
		{
			DateTime today = DateTime.Today;
			DateTime monday = today.AddDays(7 + ((int)DayOfWeek.Monday - (int)today.DayOfWeek + 7) % 7);
			WeeklyRecurrence recurrence = new WeeklyRecurrence
			{
				Weekdays = new List<DayOfWeek> { DayOfWeek.Wednesday, DayOfWeek.Monday },
				RepeatEvery = 1,
				Occurrences = 5,
				StartDate = monday,
				StartTime = new TimeSpan(9, 30, 0)
			};

			List<ITrigger> triggers = RecurrenceTriggers.Build(new JobKey("weekly", "group"), recurrence);
			List<DateTime> times = RecurrenceTriggers.GetFireTimes(triggers, 20).Select(t => t.Value.LocalDateTime).ToList();

			DateTime first = monday.AddHours(9.5);
			Assert.Equal(new[] { first, first.AddDays(2), first.AddDays(7), first.AddDays(9), first.AddDays(14) }, times);
		}

		// Every other week, on the start's weekday, until the end date.
		[Fact]
		public void EveryOtherWeek_StopsAtTheEndDate()
		{
			DateTime start = DateTime.Today.AddDays(3);
			WeeklyRecurrence recurrence = new WeeklyRecurrence
			{
				Weekdays = new List<DayOfWeek> { start.DayOfWeek },
				RepeatEvery = 2,
				StartDate = start,
				StartTime = new TimeSpan(7, 0, 0),
				EndDate = start.AddDays(30)
			};

			List<ITrigger> triggers = RecurrenceTriggers.Build(new JobKey("biweekly", "group"), recurrence);
			List<DateTime> times = RecurrenceTriggers.GetFireTimes(triggers, 20).Select(t => t.Value.LocalDateTime).ToList();

			DateTime first = start.AddHours(7);
			Assert.Equal(new[] { first, first.AddDays(14), first.AddDays(28) }, times);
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
