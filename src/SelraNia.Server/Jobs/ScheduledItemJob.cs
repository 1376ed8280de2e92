/*
 * Creates one child item from a recurring parent document when the scheduler fires, then writes
 * the next fire time into a configured date field on that parent. Execute runs its body under a
 * static lock: it initializes the server, calls CreateItem, reads the parent's recurrence and,
 * unless a weekly or monthly recurrence has RepeatEvery of zero, shifts the UTC fire time to
 * server local time and stores it through DocLogic. CreateItem skips cancelled or frozen parents,
 * disabled child templates and concurrency conflicts with open sub-items, then builds the child
 * from the parent, sets recipients, due date and numerator bookmarks, and saves it. Errors are
 * logged, an error email is attempted, a run log entry is written in every path, and Execute
 * always returns false.
 */
using SelraNia.Common;
using SelraNia.Common.Entities;
using SelraNia.Common.JobScheduler;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Helpers;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.Logic;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.JobScheduler.Recurrences;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Resources;
using NPoco;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Template = SelraNia.Common.Entities.Template;

namespace SelraNia.Server.Jobs
{
    /// <summary>
    /// Server job registered as RecurrentItem whose EntityId is the parent (recurring) document
    /// that each run processes.
    /// </summary>
    public class ScheduledItemJob : ServerJob
    {
        /// <summary>
        /// Static, so it is shared by every instance of this job and only one Execute body runs at
        /// a time; this covers InitServer and the global administrator flag set inside the lock.
        /// </summary>
        private static readonly object _executeLock = new object();

        protected const string TEMPLATE_ID = "TemplateID";

        /// <summary>
        /// Both constructors register the job under RecurrentItem and set EntityName to the same
        /// value, so instances built either way are identified identically.
        /// </summary>
        public ScheduledItemJob()
            : base(JobNameEnum.RecurrentItem)
        {
            EntityName = "ScheduledItem";
        }

        /// <summary>
        /// The entityId passed here becomes EntityId, the parent document read by Execute and
        /// CreateItem.
        /// </summary>
        public ScheduledItemJob(long userId, long delegateId, long entityId)
            : base(userId, delegateId, entityId, JobNameEnum.RecurrentItem)
        {
            EntityName = "ScheduledItem";
        }

        /// <summary>
        /// This job supplies no blank CJob; callers receive null.
        /// </summary>
        protected override CJob CreateBlankCJob()
        {
            return null;
        }

        /// <summary>
        /// Returns the base job data unchanged; no job-specific keys are added.
        /// </summary>
        public override IDictionary GetData()
        {
            IDictionary result = base.GetData();

            return result;
        }

        /// <summary>
        /// Returns defaultValue when the key is absent; when present, the value is cast with "as
        /// string", so a non-string value reaches GetValue as null, and GetValue gets the same
        /// default.
        /// </summary>
        private string ReadValueFromDictionary(IDictionary data, string key, string defaultValue)
        {
            string result = defaultValue;

            if (data.Contains(key))
            {
                result = (data[key] as string).GetValue(defaultValue);
            }

            return result;
        }

        /// <summary>
        /// Adds no job-specific fields; loading is left entirely to the base class.
        /// </summary>
        protected override void LoadData(IDictionary data)
        {
            base.LoadData(data);
        }

        /// <summary>
        /// The next-fire-time update runs only when NextFierTimeUTC is non-null and CreateItem
        /// returned without throwing; jobSucceed is set to true only at the end of that branch, so
        /// a run with a null fire time is logged with jobSucceed false.
        /// </summary>
        public override bool Execute(string JobName, IDictionary data, DateTime? NextFierTimeUTC)
        {
            StringBuilder infoLog = new StringBuilder();
            bool jobSucceed = false;

            try
            {
                Log.GetLog().Debug("Create Scheduled Item started.");

                lock (_executeLock)
                {
                    // Initialization happens inside the lock so concurrent runs cannot initialize
                    // the server at the same time; the administrator flag is raised before any
                    // item or template is read.
                    InitServer();
                    PrincipalInfo.IsApplicationAdministrator = true;

                    // When initialization recorded an error the run stops here; the outer finally
                    // still writes the run log with jobSucceed false.
                    if (_initError != null)
                    {
                        infoLog.AppendFormat("Scheduled item init error: {0}", _initError);
                        Log.GetLog().Error("Scheduled Item init error", _initError);

                        return false;
                    }

                    try
                    {
                        // CreateItem returns silently in its skip cases (cancelled or frozen
                        // parent, disabled template, concurrency, all recipients on holiday), so
                        // the next line is appended whether or not an item was saved; only
                        // exceptions reach the catch below.
                        CreateItem(base.EntityId, base.UserId);
                        infoLog.AppendLine("Scheduled item created.");
                        if (NextFierTimeUTC != null)
                        {
                            Log.ServerLog.Debug("Enter Update Next Fire Time FieldID");
                            // Reads in this block use principal ID 1 with the
                            // ApplicationAdministrators role rather than the job's UserId.
                            PrincipalItem principalItemForETR = new PrincipalItem { PrincipalID = 1, Role = UserRoleEnum.ApplicationAdministrators.ToString() };
                            Item parentItem = WebModal.Modal.GetItem(principalItemForETR, 1, EntityId, false);
                            ScheduledItemsModal m = new ScheduledItemsModal();

                            Recurrence recurrence = m.GetRecurrence(parentItem);
                            // Stays true unless a weekly or monthly recurrence has RepeatEvery of
                            // zero; e.g. a Weekly recurrence with RepeatEvery 0 logs the skip and
                            // leaves the parent's fire-time field untouched.
                            var doTandNumericFieldExcistWithValue = true;
                            if (recurrence.Type == RecurrenceType.Weekly)
                            {
                                WeeklyRecurrence weeklyRecurrence = recurrence as WeeklyRecurrence;
                                if (weeklyRecurrence != null && weeklyRecurrence.RepeatEvery == 0)
                                {
                                    infoLog.AppendLine(String.Format("Not Update Next Fire Time FieldID. recurrence.Type:{0} ,RepeatEvery :{1}", recurrence.Type.ToString(), weeklyRecurrence.RepeatEvery));
                                    Log.ServerLog.DebugFormat("Not Update Next Fire Time FieldID. recurrence.Type:{0} ,RepeatEvery :{1}", recurrence.Type.ToString(), weeklyRecurrence.RepeatEvery);
                                    doTandNumericFieldExcistWithValue = false;
                                }
                            }
                            if (recurrence.Type == RecurrenceType.Monthly)
                            {
                                MonthlyRecurrence monthlyRecurrence = recurrence as MonthlyRecurrence;
                                if (monthlyRecurrence != null && monthlyRecurrence.RepeatEvery == 0)
                                {
                                    infoLog.AppendLine(String.Format("Not Update Next Fire Time FieldID. recurrence.Type:{0} ,RepeatEvery :{1}", recurrence.Type.ToString(), monthlyRecurrence.RepeatEvery));
                                    Log.ServerLog.DebugFormat("Not Update Next Fire Time FieldID. recurrence.Type:{0} ,RepeatEvery :{1}", recurrence.Type.ToString(), monthlyRecurrence.RepeatEvery);
                                    doTandNumericFieldExcistWithValue = false;
                                }
                            }
                            // The update also needs the parent to have a template ID above zero,
                            // because the target field is looked up in that template.
                            if (doTandNumericFieldExcistWithValue && parentItem.Template.ID > 0)
                            {
                                FullTemplate fullTemplate = TemplateModal.Modal.GetTemplate(principalItemForETR, 1, parentItem.Template.ID, false);
                                // A setting of 0, which is also the default when it is missing,
                                // turns the fire-time update off.
                                long nextFireTimeFieldID = SettingsModal.Modal.GetServerSettings("NextFireTimeFieldID", 0L);
                                if (nextFireTimeFieldID > 0)
                                {
                                    // The configured field must belong to the parent's template;
                                    // if it does not, nothing is written and the run still counts
                                    // as succeeded.
                                    SelraNia.Shared.Web.Common.Entities.Templates.Field nextFireTimeField = fullTemplate.Fields.FirstOrDefault(f => f.FieldID == nextFireTimeFieldID);
                                    if (nextFireTimeField != null)
                                    {
                                        // The offset is server local time minus UTC; on a server
                                        // at UTC+2 it is +2 hours, so a 10:00 UTC fire time is
                                        // stored as 12:00.
                                        var timeDifferenceBetweenDBandServerInHours = DateTime.Now.Subtract(DateTime.UtcNow);
                                        String dateAsStringFormat = null;
                                        if (NextFierTimeUTC != null)
                                        {
                                            NextFierTimeUTC = NextFierTimeUTC.Value.Add(timeDifferenceBetweenDBandServerInHours);
                                            dateAsStringFormat = NextFierTimeUTC.Value.ToString(Config.JSONDate);
                                        }
                                        infoLog.AppendLine(String.Format("Need Update Next Fire Time FieldID : "+ dateAsStringFormat));
                                        Log.ServerLog.Debug("Need Update Next Fire Time FieldID : " + dateAsStringFormat);
                                        List<CustomFieldStruct> customFieldValues = new List<CustomFieldStruct>();
                                        // Both DateValue and StringValue carry the shifted time,
                                        // the string in Config.JSONDate format.
                                        customFieldValues.Add(new CustomFieldStruct() { DocID = EntityId, FieldID = nextFireTimeField.FieldID, IsManualCalc = false, DateValue = NextFierTimeUTC.Value, StringValue = dateAsStringFormat });
                                        try
                                        {
                                            // A thread session for principal 1 is set before
                                            // SetCustomFieldValues is called, so the write runs
                                            // under that session.
                                            var sessionLogin = new SelraNia.Common.Types.CommonSessionInfo(1);
                                            SelraNia.Common.Types.CommonSessionInfo.SetThreadSession(sessionLogin);
                                            SelraNia.Common.Config.GlobalSettings.Logic.DocLogic.SetCustomFieldValues(EntityId, customFieldValues.ToArray(), true, true, (bool)true, new Nullable<long>(1));
                                        }
                                        catch (Exception exx)
                                        {
                                            infoLog.AppendLine(String.Format("Updating customFieldValues failed! DocID: " + EntityId + ", customField :" + nextFireTimeField.FieldID + ""));
                                            Log.ServerLog.Error("Updating customFieldValues failed! DocID: " + EntityId + ", customField :" + nextFireTimeField.FieldID + "");

                                            // Rethrows into the inner catch below, which logs the
                                            // failure and attempts the error email; jobSucceed
                                            // stays false.
                                            throw exx;
                                        }
                                    }
                                }
                            }
                            Log.ServerLog.Debug("Exit Update Next Fire Time FieldID");
                            jobSucceed = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from CreateItem or the fire-time update end here and do not
                        // reach the outer catch, which sees only failures outside this inner try.
                        Log.GetLog().Error("Error while trying to create a Scheduled Item " + Name + " (" + JobName + ")", ex);

                        try
                        {
                            // UserId is replaced with the parent document's From value before
                            // SendErrorEmail is called; a failure while doing this or while
                            // sending is only logged.
                            UserId = DocCache.GetDoc(EntityId).From;
                            this.SendErrorEmail(JobName, string.Empty, ex);
                        }
                        catch (Exception ex2)
                        {
                            Log.GetLog().Error("Error while trying to send the error alert email.", ex2);
                        }
                    }
                    finally
                    {
                        Log.GetLog().Debug("Create Scheduled Item ended.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Records failures from outside the inner try, such as InitServer throwing, in the
                // run log text.
                infoLog.AppendFormat("Error while trying to create a Scheduled Report (2): {0}", ex);
            }
            finally
            {
                // Runs on every path, including the early init-error return, so each run leaves a
                // log entry with its success flag and collected text.
                this.AddLog(JobName, jobSucceed, infoLog.ToString());
            }

            return false;
        }

        /// <summary>
        /// customFunc, when given, may modify or replace the built item after the due date is set
        /// and before holiday filtering, bookmark replacement and saving.
        /// </summary>
        public void CreateItem(long parentDocID, long userID, Func<Item, Item> customFunc = null)
        {
            Log.GetLog().Debug(String.Format("Entering CreateItem, parentDocID: {0}, userID: {1}", parentDocID, userID));

            Doc docObj = DocCache.GetDoc(parentDocID);
            // The parent is loaded with the document's From value as the acting user.
            Item parentItem = WebModal.Modal.GetItem(docObj.From, parentDocID, true, -1, false);
            // Cancelled or Frozen parents produce an error log and no item, without throwing.
            if (parentItem.ItemStatus == (int)ItemStatusEnum.Cancelled || parentItem.ItemStatus == (int)ItemStatusEnum.Frozen)
            {
                Log.GetLog().Error(String.Format("Create Scheduled Item Failed because The parent item {0} is in cancelled\frozen status",parentItem.DocID.ToString()));
                return;
            }
            Template parentTemplate = TemplateCache.GetTemplate(parentItem.Template.ID);
            // The child template is the parent template's RecurrenceSubTypeID; if it is not found,
            // creation continues with template ID 0 and DocType Action.
            Template childTemplate = TemplateCache.GetTemplate(parentTemplate.RecurrenceSubTypeID);
            if (childTemplate != null && childTemplate.Disabled)
            {
                Log.GetLog().Error(String.Format("Create Scheduled Item Failed because The template {0} is disabled",childTemplate.EntityID.ToString()));
                return;
            }

            long recurrenceConcurrencyFieldID = -1;
            // Defaults to -1 when the setting is missing or not a number, which matches no field
            // and so blocks creation whenever an open sibling exists.
            long.TryParse(SettingsModal.Modal.GetServerSettings("RecurrenceConcurrencyFieldID", "-1"), out recurrenceConcurrencyFieldID);

            bool doCreate = true;
            // The first open sub-item of the child template decides: creation is allowed only if
            // the parent carries the concurrency field with a value other than "0"; e.g. value "1"
            // allows a new item beside an open one, while a missing field, null value or "0" stops
            // it. With no open sub-items, creation proceeds.
            if (parentItem.SubItems != null)
            {
                foreach (Item subItem in parentItem.SubItems)
                {
                    if (subItem.Template.ID == parentTemplate.RecurrenceSubTypeID && subItem.Status != (int)StatusEnum.Closed)
                    {
                        // The concurrency field is read from the parent, not from the sub-item
                        // being checked.
                        FieldValue recurrenceConcurrencyField = parentItem.FieldsValues.Find(fv => fv.FieldID == recurrenceConcurrencyFieldID);
                        if (recurrenceConcurrencyField != null)
                        {
                            string value = parentItem.GetCustomFieldValue(recurrenceConcurrencyFieldID, userID);
                            if (value != null)
                            {
                                doCreate = value != "0" ? true : false;
                                break;
                            }
                            else
                            {
                                doCreate = false;
                                break;
                            }
                        }
                        else
                        {
                            doCreate = false;
                            break;
                        }
                    }
                }
            }

            if (!doCreate)
            {
                Log.GetLog().Error("Cannot create Item due to concurrency, Exiting CreateItem");
                return;
            }

            // Ensures the child's full template is in EntityBaseCache, loading it for userID and
            // caching it with ItemsCachingTime (default 12*60) when absent.
            long newItemTemplateID = childTemplate != null ? childTemplate.EntityID : 0;
            if (newItemTemplateID > 0)
            {
                FullTemplate ft = EntityBaseCache<FullTemplate>.GetItem(newItemTemplateID);
                if (ft == null)
                {
                    ft = WebModal.Modal.GetFullTemplate(userID, newItemTemplateID);
                    if (ft != null)
                    {
                        EntityBaseCache<FullTemplate>.SaveItem(newItemTemplateID, ft, SettingsModal.Modal.GetServerSettings("ItemsCachingTime", 12*60));
                    }
                }
            }

            Item item = new Item(newItemTemplateID);
            // The new item starts as a copy of the parent's data; the lines below then override
            // recipients, links, type, status and reference.
            item.CopyDataFromItem(parentItem);
            if (childTemplate != null)
            {
                foreach (SelraNia.Common.Entities.TemplateFieldDefaults defaultField in childTemplate.FieldsDefaults)
                {
                    // Only a default with FieldID and CustomFieldID both -1 and Name "TO" sets
                    // recipients; the first match wins, and a value that is not a long stops the
                    // search and keeps the TO copied from the parent.
                    if (defaultField.FieldID == -1 && defaultField.CustomFieldID == -1 && defaultField.Name == "TO")
                    {
                        string val = defaultField.Value;
                        long id;
                        if (!long.TryParse(val, out id))
                        {
                            break;
                        }

                        item.TO =
                            new List<IDNameItemWithStatus>()
                            {
                                new IDNameItemWithStatus
                                {
                                    ID = id,
                                    Name = "",
                                    Status = (int) StatusEnum.NotDone
                                }
                            };

                        break;
                    }
                }
            }
            item.ParentItems = new List<ParentItem>() { new ParentItem(parentItem) };
            item.DocType = (childTemplate != null ? (int)childTemplate.DocType : (int)DocTypeEnum.Action);
            item.Status = (int)StatusEnum.NotDone;
            // A new GUID without dashes gives a 32-character hex reference unique to this item.
            item.Reference = Guid.NewGuid().ToString().Replace("-", "");
			// Per-template setting, used below for the holiday check; GetItemDueDate reads a
			// separate server-wide UseDateTime setting.
			var useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID);
            NPoco.Sql sqlQuery = StoredProcedures.SelraNia.WebGetTemplateDefaults(item.Template.ID);
            var db = WebModal.Modal.GetDB();
            List<FieldDefaults> fieldDefaults = db.Fetch<FieldDefaults>(sqlQuery);
            // StartDate must have a value after copying from the parent; .Value on a null
            // StartDate throws InvalidOperationException, which Execute catches.
            item.DueDate = GetItemDueDate(item.StartDate.Value, parentItem, fieldDefaults);

            if (customFunc != null)
            {
                item = customFunc(item);
            }
            try
            {
                // Holiday filtering is active only when SendRecurrenceOnHoliday is false; the
                // default true leaves recipients unchanged.
                var SendRecurrenceOnHoliday = SettingsModal.Modal.GetServerSettings("SendRecurrenceOnHoliday", true);
                if (!SendRecurrenceOnHoliday)
                {
                    TaskLogic taskLogic = (TaskLogic)SelraNia.Common.Config.GlobalSettings.Logic.TaskLogic;
                    bool dateInHoliday = false;

                    if (item.TO!= null)
                    {
                        List<IDNameItemWithStatus> newToList = new List<IDNameItemWithStatus>();
                        string holidayProfile = string.Empty;
                        foreach (IDNameItemWithStatus user in item.TO)
                        {
                            // Each recipient is checked alone against the current time;
                            // dateInHoliday is a ref flag, so it is reset after a holiday hit to
                            // avoid marking later recipients. E.g. with three recipients and the
                            // second on holiday, TO becomes the first and third.
                            taskLogic.GetNewDueDateForTask(DateTime.Now, new long[] {(long) user.ID}, true, true, useDateTime, ref dateInHoliday, ref holidayProfile);
                            if (dateInHoliday)
                            {
                                Log.GetLog().Debug($"Action item of type {docObj.EntityID}"
                                                   +" will not send on a holiday, user id" + user.ID);
                                dateInHoliday = false;
                            }
                            else
                            {
                                newToList.Add(user);
                            }
                        }

                        // When every recipient is on holiday, the method returns without saving
                        // any item.
                        if (newToList.Count == 0)
                        {
                            return;
                        }
                        item.TO = newToList;
                    }
                }
            }
            catch (Exception e)
            {
                Log.GetLog().Error($"Error in SendRecurrenceOnHoliday  {item.DocID}", e);
                throw e;
            }

            try
            {
                // Numerator bookmarks are replaced using the child template as seen by the
                // parent's From user; any failure here is only logged and the item is still saved.
                if (childTemplate != null && parentItem.From != null && parentItem.From.ID > 0)
                {
                    long userId = parentItem.From.ID;
                    FullTemplate ft = TemplateModal.Modal.GetTemplate(userId, childTemplate.EntityID, false);
                    ItemNumeratorHelper.Instance.ReplaceDocNumeratorBookmarks(ref item, parentItem, ft);
                }
            }
            catch (Exception e)
            {
                Log.GetLog().Error($"Error in Replacing Numerator bookmarks for Doc {item.Subject}", e);
            }

            // The item is saved as its From user only when From has an ID above zero; otherwise
            // nothing is saved and the method still logs its exit.
            if (item.From != null && item.From.ID > 0)
            {
                long userId = item.From.ID;
                item = WebModal.Modal.SaveItem(userId, item, out String errorMessage);
                // A null result or any error message becomes an exception, which Execute catches,
                // logs and reports by email.
                if (item == null || !String.IsNullOrEmpty(errorMessage))
                {
                    throw new Exception(String.Format("Saving scheduled item for parent {0} failed: {1}", parentDocID, errorMessage));
                }
            }

            Log.GetLog().Debug(string.Format("Exiting CreateItem, DocID: {0}",item.DocID));
        }

        /// <summary>
        /// Builds custom field values in two passes: template defaults for custom fields the parent
        /// also has, with date tokens resolved, then enabled custom or objectives fields copied
        /// from the parent; a field can appear once from each pass.
        /// </summary>
        private List<FieldValue> GetItemCustomFields(long templateID, Item parentItem, List<FieldDefaults> fieldDefaults, TemplateFieldsCollection templateFieldsCollection)
        {
            Log.GetLog().Debug("Entering GetItemCustomFields");
            List<FieldValue> itemCustomfields = new List<FieldValue>();
            Dictionary<long, FieldValue> parentFieldsValuesDic = new Dictionary<long, FieldValue>();
            if (parentItem.FieldsValues != null)
            {
                // When the parent has duplicate FieldIDs, the first occurrence is kept.
                parentItem.FieldsValues.ForEach(fv =>
                {
                    if (!parentFieldsValuesDic.ContainsKey(fv.FieldID))
                    {
                        parentFieldsValuesDic.Add(fv.FieldID, fv);
                    }
                });
            }

            Log.GetLog().Debug("Getting Custom fields values from template defaults");

            
            List<FieldDefaults> templateDefaultsFields = fieldDefaults.Where(fd => fd.CustomFieldID != -1).ToList();

            foreach (FieldDefaults templateField in templateDefaultsFields)
            {
                // A default is used only if the parent has a value for the same field; the
                // default's own value is taken, not the parent's.
                if (parentFieldsValuesDic.ContainsKey(templateField.CustomFieldID))
                {
                    string key = templateField.Value;
                    var field = FieldCache.GetField(templateField.CustomFieldID);
                    if (field.DataType == SelraNia.Common.Types.FieldDataTypeEnum.Date)
                    {
                        if (!String.IsNullOrEmpty(key))
                        {
                            // Date tokens resolve against the current time: "Today" gives now,
                            // "Today+3" gives now plus three days and "Today-2" now minus two, all
                            // in Config.JSONDate; a non-numeric suffix makes Int32.Parse throw.
                            if (key == "Today")
                            {
                                key = DateTime.Now.ToString(Config.JSONDate);
                            }
                            else if (key.Contains("Today+"))
                            {
                                var daysToAdd = Int32.Parse(key.Substring("Today+".Length));
                                key = DateTime.Now.AddDays(daysToAdd).ToString(Config.JSONDate);
                            }
                            else if (key.Contains("Today-"))
                            {
                                var daysToRemove = Int32.Parse(key.Substring("Today-".Length));
                                key = DateTime.Now.AddDays(-daysToRemove).ToString(Config.JSONDate);
                            }
                        }
                    }
                    

                    itemCustomfields.Add(new FieldValue()
                    {
                        DocID = -1,
                        FieldID = templateField.CustomFieldID,
                        PrincipalID = 0,
                        Key = key,
                        Value = key
                    });
                }
            }

            Log.GetLog().Debug("Getting Custom fields values from parent item");

            // Disabled template fields and fields with other usages are skipped; copied values
            // keep the parent's key, value and principal.
            foreach (SelraNia.Common.Entities.TemplateField tf in templateFieldsCollection)
            {
                if (tf.Enabled)
                {
                    if (tf.Usage == FieldUsageEnum.CustomField || tf.Usage == FieldUsageEnum.ObjectivesField)
                    {
                        if (parentFieldsValuesDic.ContainsKey(tf.FieldID))
                        {
                            var fv = parentFieldsValuesDic[tf.FieldID];
                            itemCustomfields.Add(new FieldValue()
                            {
                                DocID = -1,
                                FieldID = tf.FieldID,
                                Key = fv.Key,
                                PrincipalID = fv.PrincipalID,
                                PrincipalName = fv.PrincipalName,
                                Value = fv.Value
                            });
                        }
                    }
                }
            }

            Log.GetLog().Debug($"Exiting GetItemCustomFields, field defaults added: " +
                               $"{String.Join(",", itemCustomfields.Select(cf => cf.FieldID.ToString()))}");

            return itemCustomfields;
        }

        /// <summary>
        /// Due date is startDate plus a duration; if RecurrenceDurationFieldID is missing,
        /// unparsable or not positive, startDate is returned unchanged.
        /// </summary>
        private DateTime GetItemDueDate(DateTime startDate, Item parentItem, List<FieldDefaults> fieldDefaults)
        {
            Log.GetLog().Debug("Entering GetItemDueDate");
            DateTime dueDate = startDate;

            long durationFieldID = -1;
            long.TryParse(SettingsModal.Modal.GetServerSettings("RecurrenceDurationFieldID", "-1"), out durationFieldID);

            if (durationFieldID > 0)
            {
                Log.GetLog().Debug("Fetching duration from parentItem");
                // Duration comes from the parent's custom field first, then from a template
                // default named "Duration" with CustomFieldID -1, otherwise "0".
                string duration = parentItem.GetCustomFieldValue(durationFieldID,0);
                int durationVal = 0;
                if (String.IsNullOrEmpty(duration))
                {
                    Log.GetLog().Debug("Duration custom field doesnt exist in parentItem, fetching duration from template defaults");
                    List<FieldDefaults> durationFieldDefaults = fieldDefaults.Where(fd => fd.CustomFieldID == -1 && fd.Name == "Duration").ToList();
                    if (durationFieldDefaults.Count > 0)
                    {
                        duration = durationFieldDefaults[0].Value;
                        Log.GetLog().Debug($"Duration exists in template defaults, value: {duration}");
                    }
                    else
                    {
                        Log.GetLog().Debug("Duration doesnt exist in template defaults");
                        duration = "0";
                    }
                }
                else
                {
                    Log.GetLog().Debug($"Duration custom field exists in parentItem, value: {duration}");
                }

                
                // The text is parsed as a double and truncated, so "2.7" gives 2; non-numeric text
                // makes double.Parse throw.
                durationVal = (int)double.Parse(duration);
                var useDateTime = SettingsModal.Modal.GetServerSettings("UseDateTime", false);
                // With the server-wide UseDateTime setting the duration counts hours, otherwise
                // days; e.g. start Monday 09:00 with duration "3" gives Thursday 09:00 in day mode
                // or Monday 12:00 in hour mode.
                if (useDateTime)
                {
                    dueDate = dueDate.AddHours(durationVal);
                }
                else
                {
                    dueDate = dueDate.AddDays(durationVal);
                }
            }

            Log.GetLog().Debug($"Exiting GetItemDueDate, dueDate: {dueDate.ToString()}");
            return dueDate;
        }
    }
}
