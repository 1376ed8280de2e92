/*
 * Turns a Recurrence, given in local wall-clock times, into Quartz triggers. Build works out the
 * end time, lets BuildTriggers make the triggers for the recurrence type, and can rebuild them so
 * an Occurrences limit becomes an end time. It then drops triggers that would never fire. BuildOne
 * folds several triggers into one one-time trigger, and Next is called after each run to move that
 * trigger to the following fire time. Local times become offsets through ToOffset, which uses the
 * local zone's offset at that moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Quartz;
using SelraNia.Common.JobScheduler;
using SelraNia.Shared.JobScheduler.Recurrences;

namespace SelraNia.Shared.JobScheduler
{
    /// <summary>
    /// Turns a Recurrence (local times) into Quartz triggers: once (RepeatEvery 0), a weekly cron, a calendar
    /// interval of RepeatEvery weeks per weekday, or of RepeatEvery months. EndDate and Occurrences end them.
    /// </summary>
    public static class RecurrenceTriggers
    {
        public static List<ITrigger> Build(JobKey jobKey, Recurrence recurrence)
        {
            DateTimeOffset? endAt = null;
            if (!recurrence.HasNoEndDate())
            {
                DateTime localEnd = recurrence.GetEnd();
                // An end at midnight means the whole of that day, so an end of day D at 00:00
                // becomes D at 23:59:59.
                DateTime end = localEnd.TimeOfDay == TimeSpan.Zero ? localEnd.Date.AddDays(1).AddSeconds(-1) : localEnd;
                endAt = new DateTimeOffset(DateTime.SpecifyKind(end, DateTimeKind.Unspecified), TimeZoneInfo.Local.GetUtcOffset(end));
            }

            List<ITrigger> triggers = BuildTriggers(jobKey, recurrence, endAt);

            // A one-time schedule fires once, so only repeating ones turn Occurrences into an end.
            // With Occurrences 3 and fire times Mon, Wed, Mon, Wed, the third fire is the second
            // Monday. The triggers are rebuilt to end one second after it, unless the schedule's
            // own end comes first.
            if (recurrence.Occurrences > 0 && recurrence.RepeatEvery > 0)
            {
                DateTimeOffset? last = GetFireTimes(triggers, recurrence.Occurrences).LastOrDefault();
                if (last.HasValue && (!endAt.HasValue || last.Value < endAt.Value))
                {
                    triggers = BuildTriggers(jobKey, recurrence, last.Value.AddSeconds(1));
                }
            }

            // A trigger whose first fire time would fall after its end is left out, so the result
            // may be empty.
            return triggers.Where(t => WillFire(t)).ToList();
        }

        /// <summary>
        /// The one trigger a job is stored with: the SQL reads and sets NEXT_FIRE_TIME per JOB_NAME as one
        /// value (ScheduledItemsModal). A schedule that needs several triggers (weekly every n weeks on several days,
        /// monthly on a day that some months lack) is stored as a one-time trigger, named as the job, at its next fire
        /// time and ending where the schedule ends; Next moves it on after each run. Null when it never fires.
        /// </summary>
        public static ITrigger BuildOne(JobKey jobKey, Recurrence recurrence)
        {
            List<ITrigger> triggers = Build(jobKey, recurrence);
            // No trigger gives null and a single trigger is used as it is; only several are
            // folded.
            if (triggers.Count <= 1)
            {
                return triggers.FirstOrDefault();
            }

            // Looking from one second before now still counts a fire time equal to now. The end is
            // taken from the first trigger, whose end comes from the schedule's end.
            return OneTime(jobKey, triggers, DateTimeOffset.UtcNow.AddSeconds(-1), triggers[0].EndTimeUtc);
        }

        /// <summary>
        /// BuildOne's one-time trigger after a run at the given time: at the schedule's next fire time, up to its end;
        /// null when the schedule has no more fire times.
        /// </summary>
        public static ITrigger Next(JobKey jobKey, Recurrence recurrence, DateTimeOffset after, DateTimeOffset? endAt)
        {
            // Rebuilds the whole trigger set on every call and keeps only the earliest fire time
            // after the given moment.
            return OneTime(jobKey, Build(jobKey, recurrence), after, endAt);
        }

        private static ITrigger OneTime(JobKey jobKey, List<ITrigger> triggers, DateTimeOffset after, DateTimeOffset? endAt)
        {
            // Triggers that have no later fire time are skipped; if none has one, next stays null
            // and so does the result.
            DateTimeOffset? next = triggers.Select(t => t.GetFireTimeAfter(after)).Where(t => t.HasValue).Min();
            if (!next.HasValue || (endAt.HasValue && next.Value > endAt.Value))
            {
                return null;
            }

            // The identity is the job's own name and group, the same as an index-0 trigger from
            // Begin, so rescheduling replaces the stored trigger.
            TriggerBuilder builder = TriggerBuilder.Create()
                .WithIdentity(jobKey.Name, jobKey.Group)
                .ForJob(jobKey)
                .StartAt(next.Value);
            if (endAt.HasValue)
            {
                builder = builder.EndAt(endAt);
            }

            return builder.WithSimpleSchedule(x => x.WithRepeatCount(0).WithMisfireHandlingInstructionFireNow()).Build();
        }

        /// <summary>
        /// The first count fire times of the triggers together.
        /// </summary>
        public static List<DateTimeOffset?> GetFireTimes(IEnumerable<ITrigger> triggers, int count)
        {
            // Each trigger contributes up to count times of its own. The merged list is sorted and
            // cut to count. With a Monday trigger, a Wednesday trigger and count 3, six times are
            // collected and the earliest three are kept.
            var times = new List<DateTimeOffset?>();
            foreach (ITrigger trigger in triggers)
            {
                DateTimeOffset? time = FirstFireTime(trigger);
                for (int i = 0; i < count && time.HasValue; i++)
                {
                    times.Add(time);
                    time = trigger.GetFireTimeAfter(time);
                }
            }

            return times.OrderBy(t => t).Take(count).ToList();
        }

        private static bool WillFire(ITrigger trigger)
        {
            return FirstFireTime(trigger).HasValue;
        }

        private static DateTimeOffset? FirstFireTime(ITrigger trigger)
        {
            DateTimeOffset start = trigger.StartTimeUtc;
            // Asking for the fire time after one second before the start lets a fire exactly at
            // the start count.
            DateTimeOffset? first = trigger.GetFireTimeAfter(start.AddSeconds(-1));
            if (first.HasValue && trigger.EndTimeUtc.HasValue && first.Value > trigger.EndTimeUtc.Value)
            {
                return null;
            }

            return first;
        }

        private static List<ITrigger> BuildTriggers(JobKey jobKey, Recurrence recurrence, DateTimeOffset? endAt)
        {
            var triggers = new List<ITrigger>();
            DateTime start = recurrence.GetStart();
            TimeZoneInfo zone = TimeZoneInfo.Local;
            string group = jobKey.Group;

            var weekly = recurrence as WeeklyRecurrence;
            var monthly = recurrence as MonthlyRecurrence;

            // The weekly path is taken for a WeeklyRecurrence, or for a recurrence typed Weekly
            // that is not a MonthlyRecurrence.
            if (weekly != null || (monthly == null && recurrence.Type == RecurrenceType.Weekly))
            {
                // Duplicate weekdays are removed and the rest sorted Sunday first. With no
                // weekdays, the start date's weekday is used.
                List<DayOfWeek> days = weekly != null && weekly.Weekdays != null && weekly.Weekdays.Count > 0
                    ? weekly.Weekdays.Distinct().OrderBy(d => d).ToList()
                    : new List<DayOfWeek> { start.DayOfWeek };

                if (recurrence.RepeatEvery <= 0)
                {
                    // A one-time weekly schedule fires on the first listed weekday on or after the
                    // start date, at StartTime.
                    DateTime once = start.Date;
                    while (!days.Contains(once.DayOfWeek))
                    {
                        once = once.AddDays(1);
                    }

                    triggers.Add(Once(jobKey, group, 0, once + recurrence.StartTime, endAt));
                }
                else if (recurrence.RepeatEvery == 1)
                {
                    // Every week becomes one cron with all the days. For StartTime 08:30:00 on
                    // Monday and Thursday it gives "0 30 8 ? * MON,THU".
                    string cron = string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} ? * {3}",
                        recurrence.StartTime.Seconds, recurrence.StartTime.Minutes, recurrence.StartTime.Hours,
                        string.Join(",", days.Select(d => d.ToString().Substring(0, 3).ToUpperInvariant())));
                    // Starting at the later of start and now keeps the trigger from firing for
                    // past times.
                    triggers.Add(Begin(jobKey, group, 0, Later(start, DateTime.Now), endAt)
                        .WithCronSchedule(cron, x => x.InTimeZone(zone).WithMisfireHandlingInstructionFireAndProceed())
                        .Build());
                }
                else
                {
                    // The Sunday that begins the start's week, since DayOfWeek counts Sunday as 0.
                    DateTime weekStart = start.Date.AddDays(-(int)start.DayOfWeek);
                    int index = 0;
                    foreach (DayOfWeek day in days)
                    {
                        DateTime first = weekStart.AddDays((int)day) + recurrence.StartTime;
                        // A day that falls before the start within the first week moves a whole
                        // period on. Every 2 weeks from a Wednesday, that week's Monday moves 14
                        // days on.
                        if (first < start)
                        {
                            first = first.AddDays(7 * recurrence.RepeatEvery);
                        }

                        int weeks = recurrence.RepeatEvery;
                        // Each weekday gets its own interval trigger, named after the job, then
                        // job_1, job_2 and so on.
                        triggers.Add(Begin(jobKey, group, index++, first, endAt)
                            .WithCalendarIntervalSchedule(x => x.WithIntervalInWeeks(weeks).InTimeZone(zone)
                                .PreserveHourOfDayAcrossDaylightSavings(true).WithMisfireHandlingInstructionDoNothing())
                            .Build());
                    }
                }
            }
            else
            {
                // A monthly recurrence that is not a MonthlyRecurrence repeats on the start date's
                // day of the month.
                int dayNumber = monthly != null ? monthly.DayNumber : start.Day;
                DayOfWeek? weekday = monthly != null ? monthly.Weekday : null;
                // The step is at least 1, so a one-time schedule can still find its first date.
                DateTime first = FirstMonthlyDate(start, dayNumber, weekday, Math.Max(recurrence.RepeatEvery, 1));

                if (recurrence.RepeatEvery <= 0)
                {
                    triggers.Add(Once(jobKey, group, 0, first, endAt));
                }
                else if (weekday.HasValue)
                {
                    string dayOfWeek = weekday.Value.ToString().Substring(0, 3).ToUpperInvariant();
                    int step = recurrence.RepeatEvery;
                    // A cron cannot say "every 5 months", so the cycle of step months is spread
                    // over years. With step 5 and January as the first month, m runs 0, 5, 10 …
                    // 55. The groups m/12 give months 1,6,11 in year Y/5, 4,9 in Y+1/5, and so on.
                    // With step 3 the months are 1,4,7,10 in Y/1.
                    int years = step / Gcd(step, 12);
                    IEnumerable<int> fires = Enumerable.Range(0, 12 / Gcd(step, 12)).Select(k => first.Month - 1 + k * step);
                    foreach (IGrouping<int, int> part in fires.GroupBy(m => step == 1 ? 0 : m / 12))
                    {
                        string cron = string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} ? {3} {4} {5}",
                            recurrence.StartTime.Seconds, recurrence.StartTime.Minutes, recurrence.StartTime.Hours,
                            step == 1 ? "*" : string.Join(",", part.Select(m => m % 12 + 1).OrderBy(m => m)),
                            dayNumber >= 5 ? dayOfWeek + "L" : dayOfWeek + "#" + Math.Max(dayNumber, 1),
                            step == 1 ? "*" : (first.Year + part.Key).ToString(CultureInfo.InvariantCulture) + "/" + years);
                        triggers.Add(Begin(jobKey, group, triggers.Count, Later(first, DateTime.Now), endAt)
                            .WithCronSchedule(cron, x => x.InTimeZone(zone).WithMisfireHandlingInstructionFireAndProceed())
                            .Build());
                    }
                }
                else if (dayNumber > 28 && 12 % recurrence.RepeatEvery == 0)
                {
                    // a day that some months lack: the months that have it fire on it, the others on their last day
                    List<int> months = Enumerable.Range(0, 12 / recurrence.RepeatEvery)
                        .Select(k => (first.Month - 1 + k * recurrence.RepeatEvery) % 12 + 1).OrderBy(m => m).ToList();
                    // Year 2001 is not a leap year, so February counts 28 days. For day 31 every
                    // month, one cron fires on the 31st of months 1,3,5,7,8,10,12 and another
                    // fires on L, the last day, of months 2,4,6,9,11.
                    foreach (IGrouping<bool, int> part in months.GroupBy(m => DateTime.DaysInMonth(2001, m) >= dayNumber))
                    {
                        string cron = string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} ?",
                            recurrence.StartTime.Seconds, recurrence.StartTime.Minutes, recurrence.StartTime.Hours,
                            part.Key ? dayNumber.ToString(CultureInfo.InvariantCulture) : "L", string.Join(",", part));
                        triggers.Add(Begin(jobKey, group, triggers.Count, Later(first, DateTime.Now), endAt)
                            .WithCronSchedule(cron, x => x.InTimeZone(zone).WithMisfireHandlingInstructionFireAndProceed())
                            .Build());
                    }
                }
                else
                {
                    // Other monthly schedules are a calendar interval of RepeatEvery months from
                    // the first date.
                    int months = recurrence.RepeatEvery;
                    triggers.Add(Begin(jobKey, group, 0, first, endAt)
                        .WithCalendarIntervalSchedule(x => x.WithIntervalInMonths(months).InTimeZone(zone)
                            .PreserveHourOfDayAcrossDaylightSavings(true).WithMisfireHandlingInstructionDoNothing())
                        .Build());
                }
            }

            // Triggers without an end are kept, and so are those that start no later than the
            // schedule's end.
            return triggers.Where(t => !t.EndTimeUtc.HasValue || t.StartTimeUtc <= endAt).ToList();
        }

        /// <summary>
        /// The first date on or after start (local) that is day dayNumber of its month, or the dayNumber-th
        /// weekday of its month (5 or more: the last one), at start's time.
        /// </summary>
        public static DateTime FirstMonthlyDate(DateTime start, int dayNumber, DayOfWeek? weekday, int repeatEvery)
        {
            // The first month is tried, then the next one, then every repeatEvery months, for at
            // most 24 tries. With start on the 20th, day 10 and step 3, the start's own month is
            // too early and the next month's 10th is returned.
            DateTime month = new DateTime(start.Year, start.Month, 1);
            for (int i = 0; i < 24; i++)
            {
                DateTime candidate = DayInMonth(month, dayNumber, weekday) + start.TimeOfDay;
                if (candidate >= start)
                {
                    return candidate;
                }

                month = month.AddMonths(i == 0 ? 1 : repeatEvery);
            }

            // If no candidate is found, the start itself is returned.
            return start;
        }

        private static DateTime DayInMonth(DateTime month, int dayNumber, DayOfWeek? weekday)
        {
            int daysInMonth = DateTime.DaysInMonth(month.Year, month.Month);
            if (!weekday.HasValue)
            {
                // The day is held to 1…daysInMonth, so day 31 in April gives the 30th.
                return month.AddDays(Math.Min(Math.Max(dayNumber, 1), daysInMonth) - 1);
            }

            if (dayNumber >= 5)
            {
                // Steps back from the month's last day to the last day with the given weekday.
                DateTime last = month.AddDays(daysInMonth - 1);
                while (last.DayOfWeek != weekday.Value)
                {
                    last = last.AddDays(-1);
                }

                return last;
            }

            DateTime day = month;
            while (day.DayOfWeek != weekday.Value)
            {
                day = day.AddDays(1);
            }

            // The first such weekday plus whole weeks: the third Monday is the first Monday plus
            // 14 days.
            return day.AddDays(7 * (Math.Max(dayNumber, 1) - 1));
        }

        private static TriggerBuilder Begin(JobKey jobKey, string group, int index, DateTime startLocal, DateTimeOffset? endAt)
        {
            TriggerBuilder builder = TriggerBuilder.Create()
                .WithIdentity(jobKey.Name + (index == 0 ? string.Empty : "_" + index), group)
                .ForJob(jobKey)
                .StartAt(ToOffset(startLocal));
            if (endAt.HasValue)
            {
                // An end before the start is raised to the start, so the end never comes before
                // the start.
                builder = builder.EndAt(endAt.Value < ToOffset(startLocal) ? ToOffset(startLocal) : endAt.Value);
            }

            return builder;
        }

        private static ITrigger Once(JobKey jobKey, string group, int index, DateTime startLocal, DateTimeOffset? endAt)
        {
            // A one-time trigger is given no end.
            return Begin(jobKey, group, index, startLocal, null)
                .WithSimpleSchedule(x => x.WithRepeatCount(0).WithMisfireHandlingInstructionFireNow())
                .Build();
        }

        /// <summary>
        /// Euclid's algorithm: Gcd(5, 12) is 1 and Gcd(3, 12) is 3.
        /// </summary>
        private static int Gcd(int a, int b)
        {
            while (b != 0)
            {
                int t = b;
                b = a % b;
                a = t;
            }

            return a;
        }

        private static DateTime Later(DateTime a, DateTime b)
        {
            return a > b ? a : b;
        }

        private static DateTimeOffset ToOffset(DateTime local)
        {
            // The local wall time is paired with the local zone's offset at that time, so times on
            // either side of a daylight saving change get their own offsets.
            DateTime unspecified = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            return new DateTimeOffset(unspecified, TimeZoneInfo.Local.GetUtcOffset(unspecified));
        }
    }
}
