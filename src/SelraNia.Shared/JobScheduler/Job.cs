/*
 * Base class for scheduled jobs that stores its common settings in a non-generic dictionary of
 * invariant-culture strings. GetData writes each common field under its key constant. Load,
 * through the overridable LoadData, reads them back and keeps the current value for any key that
 * is missing, null or unparsable. Subclasses implement Execute and CreateBlankCJob and may extend
 * GetData and LoadData with their own keys. Error mail is handed to JobErrorMailer.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.Serialization;

using SelraNia.Shared.JobScheduler.Helpers;

namespace SelraNia.Shared.JobScheduler
{
    /// <summary>
    /// A job the scheduler runs. Its state travels to the job store as the string dictionary GetData returns
    /// and comes back through LoadData before Execute runs.
    /// </summary>
    [DataContract]
    public abstract class Job
    {
        /// <summary>
        /// GetData and LoadData must use these same names; renaming one means data stored under the
        /// old name is no longer read.
        /// </summary>
        public const string USER_ID_KEY = "UserId";
        public const string DELEGATE_ID_KEY = "DelegateId";
        public const string ENTITY_ID_KEY = "EntityId";
        public const string CREATOR_ID_KEY = "CreatorId";
        public const string ENTITY_NAME_KEY = "EntityName";
        public const string ENABLED_KEY = "Enabled";
        public const string EVERY_WEEK_KEY = "EveryWeek";
        public const string EVERY_MONTH_KEY = "EveryMonth";
        public const string MAX_OCCURRENCES_KEY = "MaxOccurrences";
        public const string SUB_DOMAIN_ID_KEY = "SubDomainId";

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public long UserId { get; set; }

        [DataMember]
        public long DelegateId { get; set; }

        [DataMember]
        public long EntityId { get; set; }

        [DataMember]
        public long CreatorId { get; set; }

        [DataMember]
        public long SubDomainId { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public bool EveryWeek { get; set; }

        [DataMember]
        public bool EveryMonth { get; set; }

        [DataMember]
        public int MaxOccurrences { get; set; }

        /// <summary>
        /// Jobs start enabled; LoadData overrides this only when the stored Enabled value parses as
        /// a bool.
        /// </summary>
        protected Job()
        {
            Enabled = true;
        }

        protected Job(long userId, long delegateId, long entityId)
            : this()
        {
            UserId = userId;
            DelegateId = delegateId;
            // CreatorId starts as the delegate, not the user; a stored CreatorId replaces it on
            // load.
            CreatorId = delegateId;
            EntityId = entityId;
        }

        /// <summary>
        /// Runs the job. Returns whether it succeeded.
        /// </summary>
        public abstract bool Execute(string JobName, IDictionary data, DateTime? NextFierTimeUTC);

        /// <summary>
        /// The client-side form of the job, or null when the job has none.
        /// </summary>
        protected abstract CJob CreateBlankCJob();

        /// <summary>
        /// Numbers are written with the invariant culture, and bools as "True" or "False", which
        /// bool.TryParse reads back. Name is not stored, and a null EntityName is written as empty.
        /// Hashtable.Add throws on a duplicate key, so an override that adds one of these base keys
        /// again will fail.
        /// </summary>
        public virtual IDictionary GetData()
        {
            IDictionary data = new Hashtable();
            data.Add(USER_ID_KEY, UserId.ToString(CultureInfo.InvariantCulture));
            data.Add(DELEGATE_ID_KEY, DelegateId.ToString(CultureInfo.InvariantCulture));
            data.Add(ENTITY_ID_KEY, EntityId.ToString(CultureInfo.InvariantCulture));
            data.Add(CREATOR_ID_KEY, CreatorId.ToString(CultureInfo.InvariantCulture));
            data.Add(SUB_DOMAIN_ID_KEY, SubDomainId.ToString(CultureInfo.InvariantCulture));
            data.Add(ENTITY_NAME_KEY, EntityName ?? string.Empty);
            data.Add(ENABLED_KEY, Enabled.ToString());
            data.Add(EVERY_WEEK_KEY, EveryWeek.ToString());
            data.Add(EVERY_MONTH_KEY, EveryMonth.ToString());
            data.Add(MAX_OCCURRENCES_KEY, MaxOccurrences.ToString(CultureInfo.InvariantCulture));
            return data;
        }

        /// <summary>
        /// Overrides should call the base method so the common fields load. For example, a stored
        /// MaxOccurrences of "abc" leaves the current MaxOccurrences unchanged.
        /// </summary>
        protected virtual void LoadData(IDictionary data)
        {
            UserId = ReadLong(data, USER_ID_KEY, UserId);
            DelegateId = ReadLong(data, DELEGATE_ID_KEY, DelegateId);
            EntityId = ReadLong(data, ENTITY_ID_KEY, EntityId);
            CreatorId = ReadLong(data, CREATOR_ID_KEY, CreatorId);
            SubDomainId = ReadLong(data, SUB_DOMAIN_ID_KEY, SubDomainId);
            string entityName = ReadValueAsString(data, ENTITY_NAME_KEY);
            // An empty stored name, which is what GetData writes for null, keeps the current
            // EntityName instead of clearing it.
            if (!string.IsNullOrEmpty(entityName))
            {
                EntityName = entityName;
            }

            Enabled = ReadBool(data, ENABLED_KEY, Enabled);
            EveryWeek = ReadBool(data, EVERY_WEEK_KEY, EveryWeek);
            EveryMonth = ReadBool(data, EVERY_MONTH_KEY, EveryMonth);
            MaxOccurrences = (int)ReadLong(data, MAX_OCCURRENCES_KEY, MaxOccurrences);
        }

        /// <summary>
        /// Loads the job's state from the data the job store kept (GetData's dictionary).
        /// </summary>
        public void Load(IDictionary data)
        {
            LoadData(data);
        }

        /// <summary>
        /// Returns null for a null dictionary, an absent key or a null value. Any other value is
        /// converted with the invariant culture, so values that are not strings can still be read.
        /// </summary>
        protected static string ReadValueAsString(IDictionary data, string key)
        {
            if (data == null || !data.Contains(key) || data[key] == null)
            {
                return null;
            }

            return Convert.ToString(data[key], CultureInfo.InvariantCulture);
        }

        private static long ReadLong(IDictionary data, string key, long defaultValue)
        {
            long value;
            string text = ReadValueAsString(data, key);
            // NumberStyles.Integer accepts only a sign and digits, with surrounding whitespace;
            // for example "1,000" falls back to the default.
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        private static bool ReadBool(IDictionary data, string key, bool defaultValue)
        {
            bool value;
            // Accepts "true" or "false" in any case; null or any other text keeps the default.
            return bool.TryParse(ReadValueAsString(data, key), out value) ? value : defaultValue;
        }

        /// <summary>
        /// The body of a job's error mail: text with {0} the subject and {1} the error, then the error's details.
        /// </summary>
        protected string GetErrorBody(string text, string subject, Exception ex)
        {
            return JobErrorMailer.GetErrorBody(text, subject, ex);
        }

        protected void SendErrorEmail(string title, string body, long[] userIds)
        {
            JobErrorMailer.Send(title, body, userIds);
        }
    }
}
