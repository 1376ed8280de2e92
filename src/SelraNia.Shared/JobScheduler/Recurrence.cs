/*
 * An abstract schedule with weekly and monthly subtypes that converts to a client CRecurrence and
 * to and from JSON. GetStart combines StartDate's local date with StartTime, and GetEnd localizes
 * EndDate unless EndDate is a no-end value. ToJson writes local date strings with no kind, plus
 * Type and Kind markers. FromJson picks the subtype from Kind, or from Type when Kind is absent,
 * and then marks both dates Local. CreateFrom copies a recurrence through that JSON round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelraNia.Common.JobScheduler;
using SelraNia.Shared.JobScheduler.Recurrences;

namespace SelraNia.Shared.JobScheduler
{
    /// <summary>
    /// When a job runs: from StartDate + StartTime (local time), every RepeatEvery weeks or months, until EndDate
    /// or after Occurrences runs. RepeatEvery 0 means once.
    /// </summary>
    [DataContract]
    [KnownType(typeof(WeeklyRecurrence))]
    [KnownType(typeof(MonthlyRecurrence))]
    public abstract class Recurrence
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

        protected Recurrence()
        {
            Enabled = true;
            // MinValue is one of the no-end values that HasNoEndDate recognizes.
            EndDate = DateTime.MinValue;
        }

        public bool HasNoEndDate()
        {
            // Three values count as having no end: MinValue, MaxValue or any year up to 1900.
            return EndDate == DateTime.MinValue || EndDate == DateTime.MaxValue || EndDate.Year <= 1900;
        }

        /// <summary>
        /// The first moment the recurrence may fire, in local time.
        /// </summary>
        public DateTime GetStart()
        {
            // A UTC StartDate is converted to local first, which can move it to a different
            // calendar day. Only the date part is kept before StartTime is added.
            return ToLocal(StartDate).Date + StartTime;
        }

        /// <summary>
        /// The end date in local time.
        /// </summary>
        public DateTime GetEnd()
        {
            // No-end values are returned without conversion so that HasNoEndDate still recognizes
            // them.
            return HasNoEndDate() ? EndDate : ToLocal(EndDate);
        }

        /// <summary>
        /// Gives the start and end dates as UTC moments (DateTimeKind.Utc), as the scheduler hands them out.
        /// </summary>
        public void ToUniversalDates()
        {
            // Unspecified and Local values are treated as local time; UTC values pass through
            // unchanged.
            StartDate = ToUtc(StartDate);
            if (!HasNoEndDate())
            {
                EndDate = ToUtc(EndDate);
            }
        }

        private static DateTime ToLocal(DateTime date)
        {
            return date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
        }

        private static DateTime ToUtc(DateTime date)
        {
            if (date.Kind == DateTimeKind.Utc)
            {
                return date;
            }

            // An Unspecified value is treated as local before it is converted.
            return DateTime.SpecifyKind(date, DateTimeKind.Local).ToUniversalTime();
        }

        /// <summary>
        /// A copy of the recurrence with its own concrete type (weekly or monthly), as the scheduler stores it.
        /// </summary>
        public static Recurrence CreateFrom(Recurrence recurrence)
        {
            if (recurrence == null)
            {
                throw new ArgumentNullException("recurrence");
            }

            // The JSON round trip yields a new object of the subtype that matches the source; Type
            // is then copied explicitly from the source.
            Recurrence copy = FromJson(ToJson(recurrence));
            copy.Type = recurrence.Type;
            return copy;
        }

        public CRecurrence ToCRecurrence()
        {
            var result = new CRecurrence
            {
                Type = Type,
                Enabled = Enabled,
                StartDate = StartDate,
                StartTime = StartTime,
                EndDate = EndDate,
                Occurrences = Occurrences,
                RepeatEvery = RepeatEvery
            };

            var weekly = this as WeeklyRecurrence;
            if (weekly != null)
            {
                // Weekdays are copied into a new list, and a null list becomes an empty one.
                result.Weekdays = weekly.Weekdays == null ? new List<DayOfWeek>() : weekly.Weekdays.ToList();
            }

            var monthly = this as MonthlyRecurrence;
            if (monthly != null)
            {
                result.Weekday = monthly.Weekday;
                result.DayNumber = monthly.DayNumber;
            }

            return result;
        }

        public static string ToJson(Recurrence recurrence)
        {
            JObject json = JObject.FromObject(recurrence);
            // StartDate is written as GetStart's local date at midnight, so the time of day lives
            // only in StartTime. The kind is cleared so that no offset appears in the string.
            json["StartDate"] = DateTime.SpecifyKind(recurrence.GetStart().Date, DateTimeKind.Unspecified).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            // A no-end value passes through GetEnd unchanged and is written as it is.
            json["EndDate"] = DateTime.SpecifyKind(recurrence.GetEnd(), DateTimeKind.Unspecified).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            json["Type"] = recurrence.Type.ToString();
            // Kind records the concrete subtype; any recurrence that is not monthly is written as
            // Weekly.
            json["Kind"] = recurrence is MonthlyRecurrence ? "Monthly" : "Weekly";
            return json.ToString(Formatting.None);
        }

        public static Recurrence FromJson(string json)
        {
            JObject obj = JObject.Parse(json);
            string kind = (string)obj["Kind"];
            RecurrenceType type;
            // When Type is missing or unknown, it falls back to Kind: Monthly gives MonthlyDay,
            // and anything else gives Weekly.
            if (!Enum.TryParse((string)obj["Type"], out type))
            {
                type = kind == "Monthly" ? RecurrenceType.MonthlyDay : RecurrenceType.Weekly;
            }

            // Kind decides the subtype when it is present; without it, any Type other than Weekly
            // means monthly.
            bool monthly = kind != null ? kind == "Monthly" : type != RecurrenceType.Weekly;
            Recurrence result = monthly ? (Recurrence)obj.ToObject<MonthlyRecurrence>() : obj.ToObject<WeeklyRecurrence>();
            result.Type = type;
            // The stored strings carry no offset, so both dates are marked Local to match what
            // ToJson wrote.
            result.StartDate = DateTime.SpecifyKind(result.StartDate, DateTimeKind.Local);
            result.EndDate = DateTime.SpecifyKind(result.EndDate, DateTimeKind.Local);
            return result;
        }
    }
}
