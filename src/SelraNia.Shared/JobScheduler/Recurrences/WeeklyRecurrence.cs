using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using SelraNia.Common.JobScheduler;

namespace SelraNia.Shared.JobScheduler.Recurrences
{
    /// <summary>
    /// Fires on each of Weekdays at StartTime, every RepeatEvery weeks (0: once, on the first of those days).
    /// </summary>
    [DataContract]
    public class WeeklyRecurrence : Recurrence
    {
        [DataMember]
        public List<DayOfWeek> Weekdays { get; set; }

        public WeeklyRecurrence()
        {
            Type = RecurrenceType.Weekly;
            Weekdays = new List<DayOfWeek>();
        }
    }
}
