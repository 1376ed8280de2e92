/*
 * Keeps a recurring scheduler job in step with each task document whose custom template is marked
 * recurrent, and mirrors the job's next fire time into a read-only date field on the document. The
 * public "IfNeeded" entry points check the document and template, then call the private update,
 * disable or enable routines. Those routines catch every exception, so callers never see a
 * failure; a failed update also sends an alert email. UpdateScheduledItem builds a recurrence from
 * the document's custom fields and a job object, then adds or updates the job through
 * ItemSchedulerLogic. Job names per document are cached in ABDocJobNames, which GetItemJobName and
 * SetItemJobName read and fill.
 */
using SelraNia.Server.Jobs;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using SelraNia.Server.Logic;
using SelraNia.Common.Entities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Common.Config;
using SelraNia.Shared.Resources;
using SelraNia.Common.Types;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Common.JobScheduler;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.JobScheduler.Recurrences;
using System.Globalization;
using NPoco;
using SelraNia.Common.Logging;
using Messages = SelraNia.Shared.Resources.Messages;

namespace SelraNia.Server.Data.Dashboard
{
	public class ScheduledItemsModal : BaseModal
	{
        /// <summary>
        /// Server logger shared by every method; it is set once in the constructor and shadows the
        /// static Log class name inside this type.
        /// </summary>
        private Log.InnerLog Log;
		public ScheduledItemsModal()
		{
            Log = SelraNia.Common.Logging.Log.ServerLog;
		}

		/// <summary>
		/// Handles a saved Common Doc. It acts only on tasks with a positive custom template ID
		/// that are not split items and whose cached template is recurrent. It returns true only
		/// when the scheduled item was saved and the next-fire-time field was written. Any
		/// exception from the update is logged, reported by email to the creating delegate, and
		/// turns into false. Note the argument order (isNew before createRetroactiveRecurrentItem),
		/// which is the reverse of the Item overload.
		/// </summary>
		public bool UpdateScheduledItemIfneeded(SelraNia.Common.Entities.Doc doc, bool isNew, bool createRetroactiveRecurrentItem = false)
		{
            bool result = false;
            Log.Debug($"Entering UpdateScheduledItemIfneeded, docID: {doc?.EntityID}");
            if (doc != null && doc.DocType == DocTypeEnum.Task && doc.CustomTemplateID > 0 && doc.GetSplitItem() != SplitItem.SplitItem)
            {
                // The template comes from TemplateCache, so a template unknown to the cache is
                // treated the same as a non-recurrent one.
                var template = SelraNia.Common.Entities.TemplateCache.GetTemplate(doc.CustomTemplateID);

                if (template != null && template.IsRecurrent)
                {
                    try
                    {
                        result = UpdateScheduledItem(doc.EntityID, doc.From, template, isNew, createRetroactiveRecurrentItem);
                    }
                    catch(Exception ex)
                    {
                        Log.Error($"Error updating scheduled item", ex);
                        SendErrorEmail(doc.EntityID, doc.CreatedByDelegate);
                    }
                }
                else
                {
                    Log.Debug($"doc {doc.EntityID} is not a recurrent template task");
                }
            }
            else
            {
                Log.Debug($"doc {doc?.EntityID} is not a custom template task");
            }
            Log.Debug($"Exiting UpdateScheduledItemIfneeded, doc updated: {result}");
            return result;
        }

        /// <summary>
        /// Same flow as the Doc overload, for a web Item. It reads the template from
        /// doc.Template.ID and the user from doc.From.ID, and it has no split-item check. Here
        /// createRetroactiveRecurrentItem comes before isNew, and both default to false.
        /// </summary>
        public bool UpdateScheduledItemIfneeded(SelraNia.Shared.Web.Common.Entities.Item doc, bool createRetroactiveRecurrentItem = false, bool isNew = false)
        {
            bool result = false;
            Log.Debug($"Entering UpdateScheduledItemIfneeded, docID: {doc?.DocID ?? -1}");
			if (doc != null && doc.DocType == (int)DocTypeEnum.Task && doc.Template != null && doc.Template.ID > 0)
			{
				var template = SelraNia.Common.Entities.TemplateCache.GetTemplate(doc.Template.ID);

				if (template != null && template.IsRecurrent)
				{
                    try
                    {
                        result = UpdateScheduledItem(doc.DocID, doc.From.ID, template, isNew, createRetroactiveRecurrentItem);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Error updating scheduled item", ex);
                        // CreatedByDelegate is dereferenced here, so a null delegate raises an
                        // exception inside the catch block, and that exception reaches the caller.
                        SendErrorEmail(doc.DocID, doc.CreatedByDelegate.ID);
                    }
                }
				else
				{
					Log.Debug($"doc {doc.DocID} is not a recurrent template task");
				}
			}
			else
			{
				Log.Debug($"doc {doc?.DocID ?? -1} is not a custom template task");
			}
            Log.Debug($"Exiting UpdateScheduledItemIfneeded, doc updated: {result}");
            return result;
        }

        /// <summary>
        /// Sends a system alert from the configured SystemEmail address to the delegate's formatted
        /// email, with the recurrent-task error subject and an empty body. A missing principal or a
        /// failed send is only logged. An empty sender shows as "null" in that log line.
        /// </summary>
        private void SendErrorEmail(long docID, long CreatedByDelegate)
        {
            var systemEmail = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("SystemEmail");
            var delegateEmail = string.Empty;
            try
            {
                var d = PrincipalCache.GetPrincipal(CreatedByDelegate);
                delegateEmail = d.PrettyEmailAddress;
                var details = new AlertDetails(systemEmail, delegateEmail, Messages.Errors.RecurrentTaskErrorSubject, "");
                GlobalSettings.Logic.AdminLogic.SendSystemAlert(details);
            }
            catch(Exception ex)
            {
                Log.Error($"Error creating Email From {(string.IsNullOrEmpty(systemEmail)?"null":systemEmail)} to {delegateEmail}({CreatedByDelegate}) on doc {docID}", ex);
            }
        }

        /// <summary>
        /// Convenience overload that passes the task's ID and custom template ID to the ID-based
        /// overload.
        /// </summary>
        public void DisableScheduledItemIfneeded(SelraNia.Common.Entities.Task doc)
        {
            DisableScheduledItemIfneeded(doc.EntityID, doc.CustomTemplateID);
        }
		/// <summary>
		/// Disables the document's job only when the template is recurrent. Errors are logged and
		/// swallowed, and no alert email is sent, unlike the update path.
		/// </summary>
		public void DisableScheduledItemIfneeded(long EntityID, long TemplateID)
		{
            Log.Debug($"Entering DisableScheduledItemIfneeded, docID: {EntityID}");
			var template = SelraNia.Common.Entities.TemplateCache.GetTemplate(TemplateID);

			if (template != null && template.IsRecurrent)
			{
                try
                {
                    DisableScheduledItem(EntityID);
                }
                catch (Exception ex)
                {
                    Log.Error($"Error disabling scheduled item", ex);
                }
            }
            else
			{
				Log.Debug($"doc {EntityID} is not a recurrent template task");
			}
            Log.Debug($"Exiting DisableScheduledItemIfneeded");
        }

		/// <summary>
		/// Mirror of DisableScheduledItemIfneeded, for re-enabling the job. It takes only a Task,
		/// and exceptions are logged and swallowed.
		/// </summary>
		public void EnableScheduledItemIfneeded(SelraNia.Common.Entities.Task doc)
		{
            Log.Debug($"Entering EnableScheduledItemIfneeded, docID: {doc.EntityID}");
            var template = SelraNia.Common.Entities.TemplateCache.GetTemplate(doc.CustomTemplateID);

            if (template != null && template.IsRecurrent)
            {
                try
                {
                    EnableScheduledItem(doc.EntityID);
                }
                catch (Exception ex)
                {
                    Log.Error($"Error disabling scheduled item", ex);
                }
            }
            else
            {
                Log.Debug($"doc {doc.EntityID} is not a recurrent template task");
            }
            Log.Debug($"Exiting EnableScheduledItemIfneeded");
		}


        /// <summary>
        /// Core update. It loads the existing job (skipped for new documents), rebuilds the
        /// recurrence from the document's fields and a fresh job object, and may create one
        /// back-dated sub item. It then adds or updates the job, corrects the stored next fire time
        /// for long intervals, records the job name, and writes the next-fire-time field.
        /// GetRecurrence throws on missing or invalid recurrence fields, and callers catch that.
        /// </summary>
        private bool UpdateScheduledItem(long docID, long fromUserID, SelraNia.Common.Entities.Template template, bool isNew, bool createRetroactiveRecurrentItem = false)
        {
            Log.Debug($"Entering UpdateScheduledItem, docID: {docID}, formUserID: {fromUserID}, templateID: {template.EntityID}");
            bool result = false;
            bool jobExists = true;
            var sched = new ItemSchedulerLogic();
			string jobName = GetItemJobName(docID);
			ScheduledItemDetails job = null;
			// For a new document no lookup is made, so jobExists ends up false and the job is
			// added rather than updated.
			if (!isNew)
			{
				job = sched.LoadScheduledItemJob(0, docID, jobName);
			}

			if (job == null)
			{
				jobExists = false;
				job = new ScheduledItemDetails();
			}


            SelraNia.Shared.Web.Common.Entities.Item doc = WebModal.Modal.GetItem(fromUserID, docID);
            var rec = GetRecurrence(doc);
            var scheduledItem = GetScheduledItemJob(doc, template, job, jobExists);

            // While this stays true the job is saved. It becomes false only after a one-time
            // (RepeatEvery 0) recurrence has produced its retroactive sub item, because that
            // single occurrence has then already been created.
            bool skipJobSave = true;

            //check if recurrence start time is in the past and if so create a retroactive sub item
            if (rec.StartDate < DateTime.Now && createRetroactiveRecurrentItem)
            {
                Log.Debug($"UpdateScheduledItem: Start date is in the past, checking if sub items exist");
                // A retroactive item is created only for a document with no sub items yet, so
                // repeated saves do not add more back-dated copies.
                if (doc.SubItems == null || doc.SubItems.Count == 0)
                {
                    Log.Debug($"UpdateScheduledItem: Start date is in the past, item {docID} doesn't have sub items, creating a retroactive sub item");
                    // The callback moves the new item's start back to the recurrence start date
                    // and shifts its due date by the same amount, which keeps the item's length.
                    // Example: start on day 5, due on day 7, recurrence start on day 1 gives ts =
                    // 4 days, so the due date becomes day 3. An item with no start date is left
                    // unchanged.
                    scheduledItem.CreateItem(docID, fromUserID, ((Item i) => {
                        if (i.StartDate.HasValue)
                        {
                            DateTime saveDate = i.StartDate.Value;
                            i.StartDate = rec.StartDate;
                            TimeSpan ts = saveDate - i.StartDate.Value;
                            if (i.DueDate.HasValue)
                            {
                                i.DueDate = i.DueDate.Value.Subtract(ts);
                            }
                        }
                        return i;
                    }));

                    // Both one-time checks match the shapes GetRecurrence builds. "One time"
                    // yields Weekly with RepeatEvery 0. A MonthlyDay with RepeatEvery 0 comes only
                    // from a zero interval.
                    if (rec.Type == RecurrenceType.Weekly)
                    {
                        var wr = rec as WeeklyRecurrence;
                        if (wr != null && wr.RepeatEvery == 0)
                        {
                            Log.Debug($"UpdateScheduledItem: retroactive one time sub item created, skipping job save");
                            skipJobSave = false;
                        }
                    }
                    if (rec.Type == RecurrenceType.MonthlyDay)
                    {
                        var mr = rec as MonthlyRecurrence;
                        if (mr != null && mr.RepeatEvery == 0)
                        {
                            Log.Debug($"UpdateScheduledItem: retroactive one time sub item created, skipping job save");
                            skipJobSave = false;
                        }
                    }
                }
                else
                {
                    Log.Debug($"UpdateScheduledItem: Start date is ok or createRetroactiveRecurrentItem is false");
                }
            }

            // Replaces the loaded details with the freshly built job and recurrence. For an
            // existing job, the job name copied in GetScheduledItemJob is what identifies the job
            // to update.
            job = new ScheduledItemDetails { ScheduledItemJob = scheduledItem, Recurrence = rec };
			if (skipJobSave)
			{
                if (jobExists)
                {
                    Log.Debug($"job for docID {docID} exists, updating job");
                    sched.Update(job);

                    var st = doc.Status;
                    // When the document's status is 8, 9 or 10, the job that was just updated is
                    // disabled again through the shared modal instance.
                    if(st == 10 || st == 9 || st == 8)
                    {
                        WebModal.ScheduledItemsModal.DisableScheduledItemIfneeded(doc.DocID, doc.Template.ID);
                    }
                }
                else
                {
                    Log.Debug($"job for docID {docID} doesnt exist, adding job");
                    sched.Add(job);
                }
			
                // Only weekly intervals above one week and monthly intervals above 12 months get
                // the trigger's next fire time rewritten. Example: "Year and half" with interval 1
                // gives 18 months and qualifies. "Yearly" with interval 1 gives 12 months and does
                // not.
                if ((job.Recurrence.Type == SelraNia.Common.JobScheduler.RecurrenceType.MonthlyDay && job.Recurrence.RepeatEvery > 12) ||
                    (job.Recurrence.Type == SelraNia.Common.JobScheduler.RecurrenceType.Weekly && job.Recurrence.RepeatEvery > 1))
                {
                    UpdateQRTZNextFireTime(job);
                }
                // The name is stored only when no name was cached before this call. SetItemJobName
                // also ignores a document that already has a row.
                if (string.IsNullOrEmpty(jobName))
                {
                    SetItemJobName(docID, scheduledItem.Name);
                }
                result = UpdateReadOnlyNextFireTimeField(doc, template);
            }
            else
            {
                Log.Debug($"UpdateScheduledItem: skipping job save");
            }
            Log.Debug($"Exiting UpdateScheduledItem, result: {result}");
            return result;
        }

        /// <summary>
        /// Reads the cached job name for a document from ABDocJobNames. It returns null when there
        /// is no row or when the query fails; the failure is logged.
        /// </summary>
        private string GetItemJobName(long docID)
        {
            string value = null;
            try
            {
                Database db = GetDB(false);
                string sql = "SELECT TOP (1) JobName FROM ABDocJobNames WHERE DocID = @DocID";
                value = db.ExecuteScalar<string>(sql, new object[]
                {
                    new { DocID = docID }
                });
            }
            catch (Exception ex)
            {
                Log.Error("Error in GetItemJobName", ex);
                value = null;
            }
            return value;
        }

        /// <summary>
        /// Inserts a document-to-job-name row only if the document has none, so a second call with
        /// a different name leaves the first one in place. Errors are logged, not thrown.
        /// </summary>
        private void SetItemJobName(long docID, string jobName)
        {
            try
            {
                Database db = GetDB(false);
                string sql = "IF NOT EXISTS(SELECT TOP (1) 1 FROM ABDocJobNames WHERE DocID = @DocID) INSERT INTO ABDocJobNames (DocID, JobName) VALUES (@DocID, @JobName)";
                db.Execute(sql, new object[]
                {
                    new { DocID = docID, JobName = jobName }
                });
            }
            catch (Exception ex)
            {
                Log.Error("Error in SetItemJobName", ex);
            }
        }

        /// <summary>
        /// Computes the first occurrence at or after the current UTC time and writes it to the
        /// job's NEXT_FIRE_TIME in QRTZ_RT_TRIGGERS. The start is the recurrence's start date plus
        /// its start time, converted from local time to UTC.
        /// </summary>
        private void UpdateQRTZNextFireTime(ScheduledItemDetails jobDetails)
        {
            Log.DebugFormat("Entering UpdateQRTZNextFireTime, jobName: {0}, recurrence start date: {1}, recurrence start time: {2}, recurrence repeat every: {3}",
                            jobDetails.ScheduledItemJob.Name, jobDetails.Recurrence.StartDate, jobDetails.Recurrence.StartTime, jobDetails.Recurrence.RepeatEvery);
            DateTime nextFireDate = jobDetails.Recurrence.StartDate + jobDetails.Recurrence.StartTime;
            nextFireDate = nextFireDate.ToUniversalTime();
            switch (jobDetails.Recurrence.Type)
            {
                case RecurrenceType.Weekly:
                    // Steps forward by whole intervals until the date is no longer in the past.
                    // Example: a start three weeks ago with RepeatEvery 2 moves to one week ago
                    // and then to one week ahead. The only caller passes RepeatEvery above 1 or
                    // above 12, so each step moves forward and the loop ends.
                    while (nextFireDate < DateTime.Now.ToUniversalTime())
                    {
                        nextFireDate = nextFireDate.AddDays(7 * jobDetails.Recurrence.RepeatEvery);
                    }
                    break;
                case RecurrenceType.MonthlyDay:
                    while (nextFireDate < DateTime.Now.ToUniversalTime())
                    {
                        nextFireDate = nextFireDate.AddMonths(jobDetails.Recurrence.RepeatEvery);
                    }
                    break;
                default:
                    break;
            }

            Log.DebugFormat("UpdateQRTZNextFireTime - nextFireDate: {0}", nextFireDate);
            // The SQL turns the formatted date string into a DATETIME and then into the trigger
            // table's integer time format, using the two constant factors, before storing it.
            string sql = "UPDATE QRTZ_RT_TRIGGERS " +
                        "SET NEXT_FIRE_TIME = CAST((CAST(CAST (@0 AS DATETIME) AS FLOAT) + 693595.0) * 864000000000.0 AS BIGINT) " +
                        "WHERE JOB_NAME = @1";
            Log.DebugFormat("UpdateQRTZNextFireTime - running SQL: {0}", sql);
            Database db = WebModal.Modal.GetDB();
            // The date is sent as an invariant-style text pattern, so the SQL-side cast does not
            // depend on the .NET culture.
            db.Execute(sql, nextFireDate.ToString("yyyy-MM-dd HH:mm:ss.fff"), jobDetails.ScheduledItemJob.Name);

            Log.DebugFormat("Exiting UpdateQRTZNextFireTime, jobName: {0}, recurrence next fire time: {1}", jobDetails.ScheduledItemJob.Name, nextFireDate);
        }

        /// <summary>
        /// Copies the job's next fire time into the item's next-fire-time custom field. It returns
        /// true only when the SQL batch ran without an exception. Nothing is written when the item
        /// has no field values at all, or when the field is missing and the template field is
        /// absent or disabled.
        /// </summary>
        private bool UpdateReadOnlyNextFireTimeField(SelraNia.Shared.Web.Common.Entities.Item item, SelraNia.Common.Entities.Template template)
        {
            bool result = false;
            if(item == null || template == null)
            {
                Log.Error("UpdateReadOnlyNextFireTimeField due to null object!");
                return result;
            }

            Log.Debug($"UpdateReadOnlyNextFireTimeField started for item {item.DocID}");
            if(item.FieldsValues != null && item.FieldsValues.Count > 0)
            {
                // The field ID is configured elsewhere and read through DashboardModal. A missing
                // value is created in memory only when the template has that field enabled.
                var fieldID = DashboardModal.Modal.NextFireTimeFieldID();
                var fv = item.FieldsValues.Where(v => v.FieldID == fieldID).FirstOrDefault();
                if (fv == null)
                {
                    var tf = template.TemplateFieldByID(fieldID);
                    fv = tf != null && tf.Enabled ? new SelraNia.Shared.Web.Common.Entities.Templates.FieldValue() : null;
                }

                if (fv != null)
                {
                    // The offset is the database server's local-to-UTC hour difference. It
                    // converts the UTC trigger time to server local time before storing it.
                    var sql = @"DECLARE @Offset INT = DATEDIFF(HOUR, GETUTCDATE(), GETDATE())
";
                    try
                    {
                        var sched = new ItemSchedulerLogic();
                        var jobName = GetItemJobName(item.DocID);
                        // Same cache-or-lookup sequence as in DisableScheduledItem and
                        // EnableScheduledItem. It falls back to the scheduler's own name lookup
                        // and caches any name it finds.
                        if (string.IsNullOrEmpty(jobName))
                        {
                            jobName = sched.GetJobName(0, item.DocID);
                            if (!string.IsNullOrEmpty(jobName))
                            {
                                SetItemJobName(item.DocID, jobName);
                            }
                        }
                        // Single quotes in the job name are doubled because the name is embedded
                        // in a SQL string literal. A null name yields the literal text with
                        // nothing between the quotes.
                        var sqlJobName = jobName?.Replace("'", "''");

                        // A value with a positive FieldID counts as already stored and is updated.
                        // Otherwise a new row is inserted with principal 0 and IsManualCalc 0.
                        if (fv.FieldID > 0) //update
                        {
                            sql += $@"UPDATE ABCustomFields
                            SET DateValue = DATEADD(HOUR,@Offset,(SELECT CAST(NEXT_FIRE_TIME / 864000000000.0 - 693595.0 AS DATETIME) FROM QRTZ_RT_TRIGGERS (NOLOCK) WHERE JOB_NAME = '{sqlJobName}'))
                            WHERE DocID = {item.DocID} AND FieldID = {fieldID}";
                        }
                        else //insert
                        {
                            sql += $@"INSERT INTO ABCustomFields (DocID, FieldID, PrincipalID, DateValue, IsManualCalc) 
                            VALUES({item.DocID}, {fieldID}, 0, DATEADD(HOUR,@Offset,(SELECT CAST(NEXT_FIRE_TIME / 864000000000.0 - 693595.0 AS DATETIME) FROM QRTZ_RT_TRIGGERS (NOLOCK) where JOB_NAME = '{sqlJobName}')), 0)";
                        }

                        // Incrementing the document's TStamp in the same batch marks the document
                        // as changed after the field write.
                        sql += $@"
UPDATE ABDocs SET TStamp = TStamp + 1 WHERE DocID = {item.DocID}";
                        DocCommands.RunDynamicSql(sql);
                        result = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"GetUpdateReadOnlyNextFireTimeField failed updating next fire time! sql was: {sql}", ex);
                    }
                }
            }
            Log.Debug($"UpdateReadOnlyNextFireTimeField finished for item {item.DocID} with result {result}");

            return result;
        }

        /// <summary>
        /// Resolves the job name (cache first, then the scheduler) and disables the job only if a
        /// job can be loaded for it. A missing job is logged and skipped.
        /// </summary>
        private void DisableScheduledItem(long docID)
        {
            Log.Debug($"Entering DisableScheduledItem, docID: {docID}");
            var sched = new ItemSchedulerLogic();
            string jobName = GetItemJobName(docID);
            if (string.IsNullOrEmpty(jobName))
            {
                jobName = sched.GetJobName(0, docID);
                if (!string.IsNullOrEmpty(jobName))
                {
                    SetItemJobName(docID, jobName);
                }
            }

            ScheduledItemDetails job = sched.LoadScheduledItemJob(0, docID, jobName);

            if (job == null)
            {
                Log.Debug($"Scheduled item job for docID {docID} doesnt exist");
                return;
            }

            sched.Disable(0, jobName);
            Log.Debug("Exiting DisableScheduledItem");
        }

        /// <summary>
        /// Same resolution as DisableScheduledItem, but it enables the loaded job.
        /// </summary>
        private void EnableScheduledItem(long docID)
        {
            Log.Debug($"Entering EnableScheduledItem, docID: {docID}");
            var sched = new ItemSchedulerLogic();
            string jobName = GetItemJobName(docID);
            if (string.IsNullOrEmpty(jobName))
            {
                jobName = sched.GetJobName(0, docID);
                if (!string.IsNullOrEmpty(jobName))
                {
                    SetItemJobName(docID, jobName);
                }
            }

            ScheduledItemDetails job = sched.LoadScheduledItemJob(0, docID, jobName);

            if (job == null)
            {
                Log.Debug($"Scheduled item job for docID {docID} doesnt exist");
                return;
            }

            sched.Enable(0, jobName);
            Log.Debug("Exiting EnableScheduledItem");
        }

        /// <summary>
        /// Builds the job object that is saved. It always uses creator and user 0, turns the job
        /// on, and points it at the item. For an existing job it copies the name, entity name,
        /// weekly and monthly flags and occurrence limit, so the update targets the same job.
        /// </summary>
        private ScheduledItemJob GetScheduledItemJob(SelraNia.Shared.Web.Common.Entities.Item item, SelraNia.Common.Entities.Template template, ScheduledItemDetails jobDetails, bool jobExists)
        {
            Log.Debug($"Entering GetScheduledItemJob, jobExists: {jobExists}");
            ScheduledItemJob scheduledItemJob = new ScheduledItemJob();
            scheduledItemJob.CreatorId = 0L;
            scheduledItemJob.Enabled = true;
            scheduledItemJob.EntityId = item.DocID;
            scheduledItemJob.UserId = 0L;
            if (jobExists)
            {
                scheduledItemJob.EntityName = jobDetails.ScheduledItemJob.EntityName;
                scheduledItemJob.EveryWeek = jobDetails.ScheduledItemJob.EveryWeek;
                scheduledItemJob.MaxOccurrences = jobDetails.ScheduledItemJob.MaxOccurrences;
                scheduledItemJob.Name = jobDetails.ScheduledItemJob.Name;
                scheduledItemJob.EveryMonth = jobDetails.ScheduledItemJob.EveryMonth;
            }
            Log.Debug("Exiting GetScheduledItemJob");
            return scheduledItemJob;
        }
        /// <summary>
        /// Builds a Recurrence from four custom fields whose IDs come from server settings (default
        /// -1). The recurrence label and interval fields are required; the start date and time
        /// fields are optional. Values are read with the he-IL culture and the label matches either
        /// a Hebrew or an English text. Every result is enabled, has no end date (MinValue) and no
        /// occurrence limit (0).
        /// </summary>
        public Recurrence GetRecurrence(SelraNia.Shared.Web.Common.Entities.Item item)
		{
            Log.Debug("Entering GetRecurrence");
            Recurrence rec = null;
			long RecurrenceFieldID = -1;
			long RecurrenceIntervalFieldID = -1;
			long RecurrenceDateFieldID = -1;
			long RecurrenceTimeFieldID = -1;
			
			long.TryParse(SettingsModal.Modal.GetServerSettings("RecurrenceFieldID", "-1"), out RecurrenceFieldID);
			long.TryParse(SettingsModal.Modal.GetServerSettings("RecurrenceIntervalFieldID", "-1"), out RecurrenceIntervalFieldID);
			long.TryParse(SettingsModal.Modal.GetServerSettings("RecurrenceDateFieldID", "-1"), out RecurrenceDateFieldID);

			string rv = null;
			string riv = null;
			string rdv = null;

			rv = item.GetCustomFieldValue(RecurrenceFieldID, 0L, false, null, "he-IL");
			riv = item.GetCustomFieldValue(RecurrenceIntervalFieldID, 0L, false, null, "he-IL");
			rdv = item.GetCustomFieldValue(RecurrenceDateFieldID, 0, false, null, "he-IL");

			// An empty label or interval is an error that reaches the caller. An empty start date
			// falls back to the current local time.
			if (string.IsNullOrEmpty(rv))
			{
				throw new Exception("Recurrence Field Value is empty");
			}
			if (string.IsNullOrEmpty(riv))
			{
				throw new Exception("Recurrence Interval Field Value is empty");
			}
			if (string.IsNullOrEmpty(rdv))
			{
				Log.Debug("Recurrence Date Field Value is empty - using Now value");
				rdv = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
			}

			DateTime realStartDate;
			// A start value that is not exactly in the ISO-like yyyy-MM-ddTHH:mm:ss form also
			// falls back to now.
			if (!DateTime.TryParseExact(rdv, "yyyy-MM-ddTHH:mm:ss", null, DateTimeStyles.None, out realStartDate))
			{
				Log.Debug("Recurrence Date Field Value is not in the correct format - using Now value");
				realStartDate = DateTime.Now;
			}

			// The start is split into a date and a time of day. The time of day is replaced only
			// when the time field parses as h:mm.
			TimeSpan timeSpan = realStartDate.TimeOfDay;
			realStartDate = realStartDate.Date;

            long.TryParse(SettingsModal.Modal.GetServerSettings("RecurrenceTimeFieldID", "-1"), out RecurrenceTimeFieldID);
            string rtv = item.GetCustomFieldValue(RecurrenceTimeFieldID, 0L, false, null, "he-IL");
            if (string.IsNullOrEmpty(rtv))
            {
                Log.Debug("Recurrence Time Field Value is empty - using start date's time value");
            }
            else if (!TimeSpan.TryParseExact(rtv, "h\\:mm", null, TimeSpanStyles.None, out timeSpan))
            {
                Log.Debug("Recurrence Time Field Value is not in the correct format - using start date's time value");
            }

            // Each label maps to a weekly or monthly-by-day recurrence anchored on the start date.
            // Monthly, quarterly, yearly and year-and-half labels multiply the interval by 1, 3,
            // 12 or 18 months. Example: Quarterly with interval 2 gives RepeatEvery 6. A
            // non-numeric interval makes int.Parse throw. An unknown label throws as well.
            switch (rv)
            {
                // One time RecurrenceType.Weekly with Weekdays = [this day only], RepeatEvery = 0
                case "חד פעמי":
                case "One time":
                    rec = new WeeklyRecurrence();
                    rec.Type = RecurrenceType.Weekly;
                    (rec as WeeklyRecurrence).Weekdays = new List<DayOfWeek>() { realStartDate.DayOfWeek };
                    rec.RepeatEvery = 0;
                    break;
                // RecurrenceType.Weekly with Weekdays = [all week days], RepeatEvery = 1
                case "יומי":
                // Daily uses all seven weekdays every week, so the interval field is not used for
                // it.
                case "Daily":
                    rec = new WeeklyRecurrence();
                    rec.Type = RecurrenceType.Weekly;
                    (rec as WeeklyRecurrence).Weekdays = new List<DayOfWeek>()
                    {
                            DayOfWeek.Sunday,
                            DayOfWeek.Monday,
                            DayOfWeek.Tuesday,
                            DayOfWeek.Wednesday,
                            DayOfWeek.Thursday,
                            DayOfWeek.Friday,
                            DayOfWeek.Saturday,
                        };
                    rec.RepeatEvery = 1;
                    break;
                // RecurrenceType.Weekly with Weekdays = [this day only], RepeatEvery = interval
                case "שבועי":
                case "Weekly":
                    rec = new WeeklyRecurrence();
                    rec.Type = RecurrenceType.Weekly;
                    (rec as WeeklyRecurrence).Weekdays = new List<DayOfWeek>() { realStartDate.DayOfWeek };
                    rec.RepeatEvery = int.Parse(riv);
                    break;
                // RecurrenceType.MonthlyDay with Weekday = empty and DayNumber = this day number
                case "חודשי":
                case "Monthly":
                    rec = new MonthlyRecurrence();
                    rec.Type = RecurrenceType.MonthlyDay;
                    (rec as MonthlyRecurrence).Weekday = null;
                    (rec as MonthlyRecurrence).DayNumber = realStartDate.Day;
                    rec.RepeatEvery = int.Parse(riv);
                    break;
                // RecurrenceType.MonthlyDay with Weekday = empty and DayNumber = this day number
                case "רבעוני":
                case "Quarterly":
                    rec = new MonthlyRecurrence();
                    rec.Type = RecurrenceType.MonthlyDay;
                    (rec as MonthlyRecurrence).Weekday = null;
                    (rec as MonthlyRecurrence).DayNumber = realStartDate.Day;
                    rec.RepeatEvery = 3 * int.Parse(riv);
                    break;
                // RecurrenceType.MonthlyDay with Weekday = empty and DayNumber = this day number
                case "שנתי":
                case "Yearly":
                    rec = new MonthlyRecurrence();
                    rec.Type = RecurrenceType.MonthlyDay;
                    (rec as MonthlyRecurrence).Weekday = null;
                    (rec as MonthlyRecurrence).DayNumber = realStartDate.Day;
                    rec.RepeatEvery = 12 * int.Parse(riv);
                    break;
                // RecurrenceType.MonthlyDay with Weekday = empty and DayNumber = this day number
                case "שנה וחצי":
                case "Year and half":
                    rec = new MonthlyRecurrence();
                    rec.Type = RecurrenceType.MonthlyDay;
                    (rec as MonthlyRecurrence).Weekday = null;
                    (rec as MonthlyRecurrence).DayNumber = realStartDate.Day;
                    rec.RepeatEvery = 18 * int.Parse(riv);
                    break;

                default:
                    throw new Exception("Recurrence Field Value is not valid");
            }

            rec.Enabled = true;
            rec.EndDate = DateTime.MinValue;
            rec.Occurrences = 0;
            rec.StartTime = timeSpan;
            rec.StartDate = realStartDate;

            Log.Debug("Exiting GetRecurrence, recurrence: " + LogPrintRecurrence(rec));
            return rec;
		}


        /// <summary>
        /// Formats a recurrence for debug logs: the type, the start date as dd/MM/yyyy, the time as
        /// h:mm and the interval. It adds the weekdays for weekly recurrences and the day number
        /// for monthly ones.
        /// </summary>
        private string LogPrintRecurrence(Recurrence recurrence)
        {
            string result = "{ Type = " + recurrence.Type.ToString()
                                + ", StartDate = " + recurrence.StartDate.ToString("dd/MM/yyyy")
                                + ", StartTime = " + recurrence.StartTime.ToString("h\\:mm")
                                  + ", RepeatEvery = " + recurrence.RepeatEvery;
            switch (recurrence.Type)
            {
                case SelraNia.Common.JobScheduler.RecurrenceType.Weekly:
                    result += "Weekdays = [" + string.Join(",", (recurrence as WeeklyRecurrence).Weekdays) + "]";
                    break;
                case SelraNia.Common.JobScheduler.RecurrenceType.MonthlyDay:
                    result += "DayNumber = " + (recurrence as MonthlyRecurrence).DayNumber;
                    break;
            }

            result += " }";
            return result;
        }
    }
}
