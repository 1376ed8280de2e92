/*
 * Carries a recurrence as a data contract. Each property is a data member under its own name, so
 * renaming one changes the serialized form the receiving side reads.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SelraNia.Common.JobScheduler
{
    /// <summary>
    /// The client-side (data contract) form of a recurrence, as the 3.0 clients receive it.
    /// </summary>
    [DataContract]
    public class CRecurrence
    {
        [DataMember]
        public RecurrenceType Type { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public DateTime StartDate { get; set; }

        [DataMember]
        public TimeSpan StartTime { get; set; }

        [DataMember]
        public DateTime EndDate { get; set; }

        [DataMember]
        public int Occurrences { get; set; }

        [DataMember]
        public int RepeatEvery { get; set; }

        /// <summary>
        /// Both a list of weekdays and a single nullable weekday are carried; nothing in this class
        /// ties either one to Type.
        /// </summary>
        [DataMember]
        public List<DayOfWeek> Weekdays { get; set; }

        [DataMember]
        public DayOfWeek? Weekday { get; set; }

        [DataMember]
        public int DayNumber { get; set; }
    }
}
