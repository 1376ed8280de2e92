/*
 * Turns one field of an Item into display text for a dashboard column. GetItemFieldText stores the
 * date-time flag and delegate ID in thread-static fields, swaps in the item's first parent for
 * Parent-type columns, and then dispatches. Columns with a positive FieldID go to a custom-field
 * formatter chosen by data type; all others go to a system-field formatter chosen by column name.
 * The formatters and the two date helpers read the thread-static values rather than parameters, so
 * they rely on the public entry having set them earlier on the same thread. Unknown names or
 * types, and null results, come back as an empty string.
 */
using SelraNia.Common;
using SelraNia.Common.Types;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.Common.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using static System.FormattableString;
using Activity = SelraNia.Common.Entities.Activity;
using UserStatus = SelraNia.Shared.Web.Common.Entities.UserStatus;

namespace SelraNia.Server.Common.Helpers
{
    /// <summary>
    /// Stateless apart from the two thread-static context values and the two lookup tables built
    /// once in the static constructor.
    /// </summary>
    public class ItemFormatHelper
    {
        /// <summary>
        /// System-field formatters get only the item, so any caller context such as the delegate or
        /// the date-time flag must come from the thread-static fields.
        /// </summary>
        delegate string GetSystemFieldFormat(Item item);
        /// <summary>
        /// Custom-field formatters also get the column, whose FieldID selects the stored value.
        /// </summary>
        delegate string GetCustomFieldFormat(Item item, long delegateID, ColumnItem column);

        /// <summary>
        /// Each thread has its own copy. The field initializer runs only on the thread that runs
        /// the static constructor, so other threads start at false here and at 0 for DelegateID
        /// until GetItemFieldText assigns them.
        /// </summary>
        [ThreadStatic]
        static bool UseDateTime = false;
        [ThreadStatic]
        static long DelegateID = -1;

        /// <summary>
        /// Keyed by column name with the default case-sensitive comparer. "ParentItems" and
        /// "AppearsIn" share one formatter, and so do "UserActivities" and "Comments".
        /// </summary>
        static Dictionary<string, GetSystemFieldFormat> SystemFieldsFormattersDic = new Dictionary<string, GetSystemFieldFormat>();
        /// <summary>
        /// Keyed by field data type; User and Folder fields reuse TEXTFormatter and so show the raw
        /// stored value.
        /// </summary>
        static Dictionary<FieldDataTypeEnum, GetCustomFieldFormat> CustomFieldsFormattersDic = new Dictionary<FieldDataTypeEnum, GetCustomFieldFormat>();

        /// <summary>
        /// Runs once before first use. Each table starts empty and, under its own lock, is replaced
        /// by a fully populated dictionary, so lookups only ever see a complete table.
        /// </summary>
        static ItemFormatHelper()
        {
            lock (SystemFieldsFormattersDic)
            {
                if (SystemFieldsFormattersDic.Count == 0)
                {
                    SystemFieldsFormattersDic = new Dictionary<string, GetSystemFieldFormat>()
                    {
                        { "ID", new GetSystemFieldFormat(IDFormatter) },
                        { "CreatedByDelegate", new GetSystemFieldFormat(CreatedByDelegateFormatter) },
                        { "From", new GetSystemFieldFormat(FromFormatter) },
                        { "TO", new GetSystemFieldFormat(TOFormatter) },
                        { "CC", new GetSystemFieldFormat(CCFormatter) },
                        { "Priority", new GetSystemFieldFormat(PriorityFormatter) },
                        { "Status", new GetSystemFieldFormat(StatusFormatter) },
                        { "UserStatus", new GetSystemFieldFormat(UsersStatusFormatter) },
                        { "DocType", new GetSystemFieldFormat(DocTypeFormatter) },
                        { "Subject", new GetSystemFieldFormat(SubjectFormatter) },
                        { "Description", new GetSystemFieldFormat(DescriptionFormatter) },
                        { "AttachCount", new GetSystemFieldFormat(AttachCountFormatter) },
                        { "TemplateName", new GetSystemFieldFormat(TemplateNameFormatter) },
                        { "Folder", new GetSystemFieldFormat(FolderFormatter) },
                        { "CreatedOn", new GetSystemFieldFormat(CreatedOnFormatter) },
                        { "StartDate", new GetSystemFieldFormat(StartDateFormatter) },
                        { "MeetingDate", new GetSystemFieldFormat(MeetingDateFormatter) },
                        { "DueDate", new GetSystemFieldFormat(DueDateFormatter) },
                        { "EndDate", new GetSystemFieldFormat(EndDateFormatter) },
                        { "OriginalDueDate", new GetSystemFieldFormat(OriginalDueDateFormatter) },
                        { "ModifiedOn", new GetSystemFieldFormat(ModifiedOnFormatter) },
                        { "StatusDate", new GetSystemFieldFormat(StatusDateFormatter) },
                        { "PublishedDate", new GetSystemFieldFormat(PublishedDateFormatter) },
                        { "CompletionDate", new GetSystemFieldFormat(CompletionDateFormatter) },
                        { "ScheduledTo", new GetSystemFieldFormat(ScheduledToFormatter) },
                        { "ParentItems", new GetSystemFieldFormat(AppearsInFormatter) },
                        { "AppearsIn", new GetSystemFieldFormat(AppearsInFormatter) },
                        { "SubItems", new GetSystemFieldFormat(SubItemsFormatter) },
                        { "Activities", new GetSystemFieldFormat(ActivitiesFormatter) },
                        { "UserActivities", new GetSystemFieldFormat(UserActivitiesFormatter) },
                        { "Comments", new GetSystemFieldFormat(UserActivitiesFormatter) },
                        { "PerformingDelegate", new GetSystemFieldFormat(PerformingDelegateFormatter) },
                        { "ActualWorkDuration", new GetSystemFieldFormat(ActualWorkDurationFormatter) },
                        { "UserActualWorkDuration", new GetSystemFieldFormat(UserActualWorkDurationFormatter) },
                        { "LateTime", new GetSystemFieldFormat(LateTimeFormatter) },
                    };
                }
            }

            lock (CustomFieldsFormattersDic)
            {
                if (CustomFieldsFormattersDic.Count == 0)
                {
                    CustomFieldsFormattersDic = new Dictionary<FieldDataTypeEnum, GetCustomFieldFormat>()
                    {
                        { FieldDataTypeEnum.Bool, new GetCustomFieldFormat(BoolFormatter) },
                        { FieldDataTypeEnum.Date, new GetCustomFieldFormat(DATEFormatter) },
                        { FieldDataTypeEnum.Float, new GetCustomFieldFormat(FLOATFormatter) },
                        { FieldDataTypeEnum.Text, new GetCustomFieldFormat(TEXTFormatter) },
                        { FieldDataTypeEnum.Lookup, new GetCustomFieldFormat(LOOKUPFormatter) },
                        { FieldDataTypeEnum.User, new GetCustomFieldFormat(TEXTFormatter) },
                        { FieldDataTypeEnum.Folder, new GetCustomFieldFormat(TEXTFormatter) },
                    };
                }
            }
        }

        /// <summary>
        /// Public entry. With a Parent column, an item whose ParentItems is null or empty, or whose
        /// first parent cannot be fetched, yields "". Otherwise the same column is formatted
        /// against the parent instead of the item.
        /// </summary>
        public static string GetItemFieldText(Item item, ColumnItem column, long delegateID, bool useDateTime)
        {
            string text = "";
            // Must be set before any formatter runs, because the formatters and date helpers read
            // these fields, not the arguments.
            UseDateTime = useDateTime;
            DelegateID = delegateID;

            if (column.Type == ColumnEnum.Parent)
            {
                if (item.ParentItems != null && item.ParentItems.Count > 0)
                {
                    // Only the first parent is used, fetched afresh by the caller's delegate ID
                    // and the parent's DocID.
                    Item foundItem = Modal.GetItem(delegateID, item.ParentItems[0].DocID);

                    if (foundItem != null)
                    {
                        text = GetItemFieldText(foundItem, delegateID, column);
                    }
                }
            }
            else
            {
                text = GetItemFieldText(item, delegateID, column);
            }

            return text;
        }

        /// <summary>
        /// Dispatch rule: FieldID &gt; 0 means a custom field looked up by DataType; otherwise the
        /// column Name is used as a system-field key.
        /// </summary>
        static string GetItemFieldText(Item item, long delegateID, ColumnItem column)
        {
            string text = "";

            if (column.FieldID > 0)
            {
                // DataType is cast to FieldDataTypeEnum; any value without a registered formatter
                // leaves text as "".
                if (CustomFieldsFormattersDic.ContainsKey((FieldDataTypeEnum)column.DataType))
                {
                    text = CustomFieldsFormattersDic[(FieldDataTypeEnum)column.DataType](item, delegateID, column);
                }
            }
            else
            {
                // A name not present in the table, or differing only in case, leaves text as "".
                if (SystemFieldsFormattersDic.ContainsKey(column.Name))
                {
                    text = SystemFieldsFormattersDic[column.Name](item);
                }
            }

            // Formatters can return null, for example a null Subject or a resource key with no
            // entry, and the caller always receives a string.
            text = text == null ? "" : text;

            return text;
        }

        private static string IDFormatter(Item item)
        {
            string text = item.DocID.ToString();

            return text;
        }

        private static string CreatedByDelegateFormatter(Item item)
        {
            string text = "";

            if (item.CreatedByDelegate != null)
            {
                text = item.CreatedByDelegate.Name;
            }

            return text;
        }

        private static string FromFormatter(Item item)
        {
            string text = "";

            if (item.From != null)
            {
                text = item.From.Name;
            }

            return text;
        }

        private static string TOFormatter(Item item)
        {
            string text = "";

            if (item.TO != null)
            {
                text = string.Join(", ", item.TO.Select(x => x.Name));
            }

            return text;
        }

        private static string CCFormatter(Item item)
        {
            string text = "";

            if (item.CC != null)
            {
                text = string.Join(", ", item.CC.Select(x => x.Name));
            }

            return text;
        }

        private static string PriorityFormatter(Item item)
        {
            // The numeric priority is cast to the enum and its name used as the resource key. An
            // undefined number becomes its digits, which usually has no resource, giving null and
            // then "" in the dispatcher.
            string enumName = ((PriorityEnum)item.Priority).ToString();
            string text = SelraNia.Shared.Resources.Enums.PriorityEnum.ResourceManager.GetString(enumName);

            return text;
        }

        private static string UsersStatusFormatter(Item item)
        {
            // Builds HTML: each user is "Name:<br />StatusText", joined by a blank line. Example:
            // two users X and Y give "X:<br />Open<br /><br />Y:<br />Completed", using whatever
            // the resources hold.
            string result = "";
            string separator = "";

            if (item.UsersStatus != null && item.UsersStatus.Count > 0)
            {
                foreach (UserStatus userStatus in item.UsersStatus)
                {
                    string enumName = ((StatusEnum)userStatus.Status).ToString();
                    string text = SelraNia.Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(enumName);

                    result = result + separator + userStatus.Name + ":<br />" + text;
                    separator = "<br /><br />";
                }
            }

            return result;
        }

        private static string DocTypeFormatter(Item item)
        {
            // Only Task maps to the Task caption; every other DocType value is shown as Meeting.
            string text = (item.DocType == (int)DocTypeEnum.Task) ?
                Strings.Task : Strings.Meeting;

            return text;
        }

        private static string StatusFormatter(Item item)
        {
            string enumName = ((StatusEnum)item.Status).ToString();
            string text = SelraNia.Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(enumName);

            return text;
        }

        private static string SubjectFormatter(Item item)
        {
            string text = item.Subject;

            return text;
        }

        private static string DescriptionFormatter(Item item)
        {
            string text = item.Description;

            return text;
        }

        private static string AttachCountFormatter(Item item)
        {
            // A null Attachments list is shown as "0" rather than empty.
            string text = item.Attachments != null ? item.Attachments.Count.ToString() : "0";

            return text;
        }

        private static string TemplateNameFormatter(Item item)
        {
            // Reads Template.ID directly, so Template must be set. Without a positive template ID,
            // Meeting items show the Meeting caption and every other type shows Task.
            string text = (item.Template.ID > 0) ? item.Template.Name :
                (item.DocType == (int)DocTypeEnum.Meeting) ? Strings.Meeting : Strings.Task;

            return text;
        }

        private static string FolderFormatter(Item item)
        {
            string text = "";

            if (item.Folder != null)
            {
                text = item.Folder.Name;
            }

            return text;
        }

        private static string CreatedOnFormatter(Item item)
        {
            string text = GetDate(item.CreatedOn);

            return text;
        }

        private static string StartDateFormatter(Item item)
        {
            string text = GetDate(item.StartDate);

            return text;
        }

        private static string DueDateFormatter(Item item)
        {
            string text = GetDate(item.DueDate);

            return text;
        }

        private static string EndDateFormatter(Item item)
        {
            string text = GetDate(item.EndDate);

            return text;
        }

        /// <summary>
        /// Meeting date is taken from StartDate, so it always matches the StartDate column.
        /// </summary>
        private static string MeetingDateFormatter(Item item)
        {
            string text = GetDate(item.StartDate);

            return text;
        }

        private static string OriginalDueDateFormatter(Item item)
        {
            string text = GetDate(item.OriginalDueDate);

            return text;
        }

        private static string ModifiedOnFormatter(Item item)
        {
            string text = GetDate(item.ModifiedOn);

            return text;
        }

        private static string StatusDateFormatter(Item item)
        {
            string text = GetDate(item.StatusDate);

            return text;
        }

        private static string PublishedDateFormatter(Item item)
        {
            string text = GetDate(item.PublishedDate);

            return text;
        }

        /// <summary>
        /// There is no separate completion timestamp here: ModifiedOn stands in, and only while the
        /// status is Completed; any other status gives "".
        /// </summary>
        private static string CompletionDateFormatter(Item item)
        {
            string text = "";

            if (item.ModifiedOn.HasValue && item.Status == (int)StatusEnum.Completed)
            {
                text = GetDate(item.ModifiedOn);
            }

            return text;
        }

        private static string ScheduledToFormatter(Item item)
        {
            string text = GetDate(item.ScheduledTo);

            return text;
        }

        private static string SubItemsFormatter(Item item)
        {
            // Subjects are joined with CRLF, unlike the HTML breaks used by the status and
            // activity columns.
            string result = "";
            string separator = "";

            if (item.SubItems != null && item.SubItems.Count > 0)
            {
                foreach (Item subItem in item.SubItems)
                {
                    result = result + separator + subItem.Subject;
                    separator = "\r\n";
                }
            }

            return result;
        }

        /// <summary>
        /// AppearsIn is a "|"-separated list of key=value pairs, of which only the values are kept,
        /// joined by ", ". Example: "1=Alpha|2=Beta" gives "Alpha, Beta".
        /// </summary>
        private static string AppearsInFormatter(Item item)
        {
            string result = item.AppearsIn;

            if (!string.IsNullOrWhiteSpace(result))
            {
                string[] results = result.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

                result = "";
                string separator = "";

                foreach (string str in results)
                {
                    // Empty parts are dropped, so "7=" splits to one part and is skipped. "a=b=c"
                    // splits to three parts and is skipped as well.
                    string[] strResult = str.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);

                    if (strResult.Length == 2)
                    {
                        result = result + separator + strResult[1];
                        separator = ", ";
                    }
                }
            }

            // A null or whitespace-only AppearsIn is returned unchanged; the dispatcher then turns
            // null into "".
            return result;
        }

        private static string ActivitiesFormatter(Item item)
        {
            string text = "";

            if (item.Activities != null && item.Activities.Count > 0)
            {
                // System activities are everything except UserAction; UserActivitiesFormatter
                // takes exactly the complement, so each activity appears in only one of the two
                // columns.
                List<Activity> finalList = item.Activities.FindAll(i => i.ActivityType != ActivityTypeEnum.UserAction);
                text = GetActivitiesText(finalList);
            }

            return text;
        }

        private static string UserActivitiesFormatter(Item item)
        {
            string text = "";

            if (item.Activities != null && item.Activities.Count > 0)
            {
                List<Activity> finalList = item.Activities.FindAll(i => i.ActivityType == ActivityTypeEnum.UserAction);
                text = GetActivitiesText(finalList);
            }

            return text;
        }


        private static string ActualWorkDurationFormatter(Item item)
        {
            string text = "";

            // With UseDateTime the raw value is shown. Otherwise it is divided by 24 and rounded
            // to two decimals, so 30 becomes "1.25". Both use current-culture number formatting.
            if (item.ActualWorkDuration.HasValue)
            {
                text = item.ActualWorkDuration.Value.ToString();

                if (!UseDateTime)
                    text = Math.Round((item.ActualWorkDuration.Value / 24f), 2).ToString();
            }

            return text;
        }

        private static string UserActualWorkDurationFormatter(Item item)
        {
            string text = "";

            if (item.UserActualWorkDuration != null)
            {
                text = item.UserActualWorkDuration;
            }

            return text;

        }

        /// <summary>
        /// Entries with a null Inner are skipped, and nothing is produced when TO is null. With
        /// exactly one TO recipient, each entry overwrites the result, so the last Inner name wins.
        /// Otherwise each entry adds "Name" plus ": InnerName" only when the IDs differ. Example:
        /// with two TO recipients, (5, P, inner 5) and (6, Q, inner 7 named R) give "P, Q: R".
        /// </summary>
        private static string PerformingDelegateFormatter(Item item)
        {
            string result = "";
            string separator = "";

            if (item.PerformingDelegate != null && item.PerformingDelegate.Count > 0)
            {
                foreach (IDNameItemNested performingDelegate in item.PerformingDelegate)
                {
                    if (performingDelegate.Inner != null && item.TO != null)
                    {
                        if (item.TO.Count == 1)
                        {
                            result = performingDelegate.Inner.Name;
                        }
                        else
                        {
                            result = result + separator + performingDelegate.Name +
                            (performingDelegate.ID != performingDelegate.Inner.ID ? ": " + performingDelegate.Inner.Name : "");
                            separator = ", ";
                        }
                    }
                }
            }

            return result;
        }

        private static string LateTimeFormatter(Item item)
        {
            // Completed and UnPerformed items are never late, nor are items without a due date.
            if (item.DueDate.HasValue && item.Status != (int)StatusEnum.Completed && item.Status != (int)StatusEnum.UnPerformed)
            {
                // Subtracts the full DueDate, time included, from today's UTC midnight;
                // Convert.ToInt32 rounds half to even. Example: due three days ago at 12:00 gives
                // 2.5 days, which becomes 2.
                int lateDays = System.Convert.ToInt32(DateTime.UtcNow.Date.Subtract((DateTime)item.DueDate).TotalDays);

                // Not yet due, due today, or rounded to zero all show as empty rather than "0" or
                // a negative number.
                if (lateDays <= 0)
                {
                    return "";
                }
                else
                {
                    return lateDays.ToString();
                }
            }

            return "";

        }

        /// <summary>
        /// Reads the value using the thread-static DelegateID, not the delegateID parameter. Both
        /// come from the same GetItemFieldText call. "1" shows Yes, any other non-empty value shows
        /// No, and null or empty passes through.
        /// </summary>
        private static string BoolFormatter(Item item, long delegateID, ColumnItem column)
        {
            long fieldID = column.FieldID;

            string fieldValue = item.GetCustomFieldValue(fieldID, DelegateID);

            if (!String.IsNullOrEmpty(fieldValue))
            {
                fieldValue = fieldValue == "1" ? SelraNia.Shared.Resources.Captions.Yes : SelraNia.Shared.Resources.Captions.No;
            }

            return fieldValue;
        }

        private static string DATEFormatter(Item item, long delegateID, ColumnItem column)
        {
            long fieldID = column.FieldID;
            string fieldValue = item.GetCustomFieldValue(fieldID, DelegateID);
            DateTime tmpDate = DateTime.MinValue;

            // The stored text must match Config.JSONDate exactly; parsing uses the current culture
            // because the provider is null. A failed parse gives "", and a success is rendered
            // with the principal's format, trimmed to date-only unless UseDateTime is set.
            fieldValue = DateTime.TryParseExact(fieldValue, Config.JSONDate, null, DateTimeStyles.None, out tmpDate)
                ? GetDateOrDateTimeFormat(tmpDate) : "";

            return fieldValue;
        }

        /// <summary>
        /// Float and lookup values are shown exactly as stored, with no number or lookup-name
        /// formatting.
        /// </summary>
        private static string FLOATFormatter(Item item, long delegateID, ColumnItem column)
        {
            long fieldID = column.FieldID;

            string fieldValue = item.GetCustomFieldValue(fieldID, DelegateID);

            return fieldValue;
        }

        private static string LOOKUPFormatter(Item item, long delegateID, ColumnItem column)
        {
            long fieldID = column.FieldID;

            string fieldValue = item.GetCustomFieldValue(fieldID, DelegateID);

            return fieldValue;
        }

        private static string TEXTFormatter(Item item, long delegateID, ColumnItem column)
        {
            long fieldID = column.FieldID;

            string fieldValue = item.GetCustomFieldValue(fieldID, DelegateID);

            return fieldValue;
        }

        /// <summary>
        /// Always uses the principal's full DateFormat and ignores UseDateTime, unlike
        /// GetDateOrDateTimeFormat. A null value gives "".
        /// </summary>
        private static string GetDate(DateTime? dateValue)
        {
            string text = "";

            if (dateValue.HasValue)
            {
                PrincipalItem principal = PrincipalInfo.GetPrincipal() as PrincipalItem;

                string dateFormat = "dd/MM/yyyy HH:mm";

                // When the current principal has an ID of 1 or less and a real delegate was passed
                // in, that delegate's principal supplies the format instead.
                if (principal != null && principal.PrincipalID <= 1 && DelegateID > 1)
                {
                    principal = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.GetPrincipal(DelegateID);
                }

                // Without a principal, the hard-coded "dd/MM/yyyy HH:mm" default is kept and an
                // error is logged; the call still succeeds.
                if (principal == null)
                {
                    Log.GetLog().Error("GetDate failed to bring user format, using default! " + (principal?.PrincipalID.ToString() ?? "-1"));
                }
                else
                {
                    dateFormat = principal.DateFormat;
                }

                // Custom date-format strings are applied with the current thread culture.
                text = dateValue.Value.ToString(dateFormat);
            }

            return text;
        }

        /// <summary>
        /// Each activity renders as "date&lt;br/&gt;SysUser SysText", and entries are separated by
        /// a blank HTML line. CreatedOn is cast straight to DateTime, so it must be non-null.
        /// </summary>
        private static string GetActivitiesText(List<Activity> activities)
        {
            string result = "";
            string separator = "";

            foreach (Activity activity in activities)
            {
                result = result + separator + GetDateOrDateTimeFormat((DateTime)activity.CreatedOn) + "<br/>" + activity.SysUser + " " + activity.SysText;
                separator = "<br/><br/>";
            }

            return result;
        }

        /// <summary>
        /// Resolves the principal the same way GetDate does, then uses the principal's format for
        /// both date and date-time display.
        /// </summary>
        static string GetDateOrDateTimeFormat(DateTime value)
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal() as PrincipalItem;

            if (principal != null && principal.PrincipalID <= 1 && DelegateID > 1)
            {
                principal = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.GetPrincipal(DelegateID);
            }

            string dateFormat = "dd/MM/yyyy HH:mm";

            if (principal != null)
            {
                dateFormat = principal.DateFormat;

                // Date-only output cuts the format at its first space, so "dd/MM/yyyy HH:mm"
                // becomes "dd/MM/yyyy". The principal's format must therefore contain a space. The
                // fallback default is not cut, so it keeps the time even when only a date is
                // requested.
                if (!UseDateTime)
                {
                    dateFormat = dateFormat.Substring(0, dateFormat.IndexOf(" "));
                }
            }
            else
            {
                Log.GetLog().Error("GetDateOrDateTimeFormat failed to bring user format, using default! " + (principal?.PrincipalID.ToString() ?? "-1"));
            }

            string text = value.ToString(dateFormat);

            return text;
        }
    }
}
