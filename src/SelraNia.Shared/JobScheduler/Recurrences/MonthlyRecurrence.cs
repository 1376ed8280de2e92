using System;
using System.Runtime.Serialization;

using SelraNia.Common.JobScheduler;

namespace SelraNia.Shared.JobScheduler.Recurrences
{
    /// <summary>
    /// Fires every RepeatEvery months at StartTime: on day DayNumber of the month when Weekday is empty
    /// (RecurrenceType.MonthlyDay), else on the DayNumber-th Weekday of the month (5 or more: the last one).
    /// </summary>
    [DataContract]
    public class MonthlyRecurrence : Recurrence
    {
        [DataMember]
        public DayOfWeek? Weekday { get; set; }

        [DataMember]
        public int DayNumber { get; set; }

        public MonthlyRecurrence()
        {
            Type = RecurrenceType.MonthlyDay;
            DayNumber = 1;
        }
    }
}
