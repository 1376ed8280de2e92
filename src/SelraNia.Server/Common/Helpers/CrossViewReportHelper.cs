/*
 * Turns one report item plus one column definition into the display string for that cell, with
 * dates, statuses, people and activity histories rendered as readable text. GetValue routes each
 * column to one of three lookup tables that the constructor fills. Parent columns go to
 * HandleParentField, which reads the item's first parent item. Custom fields (FieldID > 0) go to a
 * table keyed by data type. Other columns go to a table keyed by column name. Dates follow the
 * date format of the current principal from PrincipalInfo, and long activity or rich text is cut
 * to MAX_CHAR_LENGTH characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Resources;
using AsHtmlHelper = SelraNia.Server.Data.Dashboard.HtmlHelperAspose;

namespace SelraNia.Server.Common.Helpers
{
    using Resources = SelraNia.Shared.Resources;
    using Activity = SelraNia.Common.Entities.Activity;
    /// <summary>
    /// Beyond the three tables filled in its constructor, the class keeps no per-call state, so one
    /// instance can format any number of cells.
    /// </summary>
    public class CrossViewReportHelper
	{
        /// <summary>
        /// Signature shared by system-field and parent-field formatters; they need only the item
        /// and the column being rendered.
        /// </summary>
        private delegate string FormatterDelegate(Item item, ColumnItem column);
        /// <summary>
        /// Custom-field formatters also receive the delegate ID and the template field definitions,
        /// which they need to read a field value and to look up the field's definition.
        /// </summary>
        private delegate string CustomFormatterDelegate(Item item, long delegateID, ColumnItem column, TemplatesFields templates);

        private Dictionary<string, FormatterDelegate> SystemFieldFormatters { get; set; }
		/// <summary>
		/// Keyed by the column's custom data type. Types with no entry here make GetValue return an
		/// empty string.
		/// </summary>
		private Dictionary<FieldDataTypeEnum, CustomFormatterDelegate> CustomFormatDic { get; set; }
		/// <summary>
		/// Holds two kinds of keys: data type names (BOOL, DATE, FLOAT) for parent columns with
		/// FieldID &gt; 0, and system column names for the rest. HandleParentField decides which
		/// kind to look up.
		/// </summary>
		private Dictionary<string, FormatterDelegate> ParentFormatDic { get; set; }

		/// <summary>
		/// Activity histories and oversized rich text are cut to this many characters.
		/// </summary>
		public readonly int MAX_CHAR_LENGTH = 32700;//! from Excel

		/// <summary>
		/// Created on the first read of Instance. The constructor is public, so separate instances
		/// can still be built and each one gets its own tables.
		/// </summary>
		private static CrossViewReportHelper m_Instance;
		public static CrossViewReportHelper Instance
		{
			get
			{
				if (m_Instance == null)
				{
					m_Instance = new CrossViewReportHelper();
				}
				return m_Instance;
			}
		}

		/// <summary>
		/// Binds every supported column name or data type to an instance method. GetValue only
		/// consults these tables and never adds to them.
		/// </summary>
		public CrossViewReportHelper()
		{
			// "MeetingDate" is read from StartDate, and "ParentItems" is rendered by the same
			// formatter as "AppearsIn".
			SystemFieldFormatters = new Dictionary<string, FormatterDelegate>
			{
				{"DocID", IDFormatter},
				{"ID", IDFormatter},
				{"CreatedByDelegate", CreatedByDelegateFormatter},
				{"From", FromFormatter},
				{"TO", TOFormatter},
				{"CC", CCFormatter},
				{"Priority", PriorityFormatter},
				{"ItemStatus", ItemStatusFormatter},
				{"Status", StatusFormatter},
				{"UserStatus", UsersStatusFormatter},
				{"DocType", DocTypeFormatter},
				{"Subject", SubjectFormatter},
				{"Description", DescriptionFormatter},
				{"AttachCount", AttachCountFormatter},
				{"TemplateName", TemplateNameFormatter},
				{"Folder", FolderFormatter},
	            {"FolderName", FolderFormatter},
				{"CreatedOn", CreatedOnFormatter},
				{"StartDate", StartDateFormatter},
				{"MeetingDate", MeetingDateFormatter},
				{"DueDate", DueDateFormatter},
				{"EndDate", EndDateFormatter},
				{"OriginalDueDate", OriginalDueDateFormatter},
				{"ModifiedOn", ModifiedOnFormatter},
				{"StatusDate", StatusDateFormatter},
				{"PublishedDate", PublishedDateFormatter},
                {"CompletionDate", CompletionDateFormatter},
				{"ScheduledTo", ScheduledToFormatter},
				{"ParentItems", AppearsInFormatter},
				{"AppearsIn", AppearsInFormatter},
				{"SubItems", SubItemsFormatter},
				{"Activities", ActivitiesFormatter},
                {"UserActivities", UserActivitiesFormatter},
				{"Comments", UserActivitiesFormatter},
				{"PerformingDelegate", PerformingDelegateFormatter},
				{"ActualWorkDuration", ActualWorkDurationFormatter},
				{"UserActualWorkDuration", UserActualWorkDurationFormatter},
				{"LateTime", LateTimeFormatter},
			};

			// MULTIPLETEXT, LIST, MULTIPLELIST and FLOAT all use TEXTFormatter. Only BOOL and DATE
			// get their own conversion.
			CustomFormatDic = new Dictionary<FieldDataTypeEnum, CustomFormatterDelegate>
			{
				{FieldDataTypeEnum.BOOL, BoolFormatter},
				{FieldDataTypeEnum.DATE, DATEFormatter},
				{FieldDataTypeEnum.TEXT, TEXTFormatter},
				{FieldDataTypeEnum.MULTIPLETEXT, TEXTFormatter},
				{FieldDataTypeEnum.LIST, TEXTFormatter},
				{FieldDataTypeEnum.MULTIPLELIST, TEXTFormatter},
				{FieldDataTypeEnum.FLOAT, TEXTFormatter}
			};

			// A parent custom type with no entry here (TEXT or LIST, for example) falls through to
			// the raw parent field value in HandleParentField.
			ParentFormatDic = new Dictionary<string, FormatterDelegate>
			{
                {"BOOL", ParentBoolFormatter},
                {"DATE", ParentDateFormatter},
                {"FLOAT", ParentFloatFormatter},
                {"DocID", ParentDocIDFormatter},
                {"Priority", ParentPriorityFormatter},
                {"ItemStatus", ParentStatusFormatter},
			    {"Status", ParentStatusFormatter},
                {"DocType", ParentDocTypeFormatter},
                {"TemplateName", ParentTemplateNameFormatter},
                {"CreatedOn", ParentSystemDateFormatter},
                {"StartDate", ParentSystemDateFormatter},
				{"MeetingDate", ParentSystemDateFormatter},
                {"DueDate", ParentSystemDateFormatter},
                {"OriginalDueDate", ParentSystemDateFormatter},
                {"ModifiedOn", ParentSystemDateFormatter},
                {"StatusDate", ParentSystemDateFormatter},
                {"PublishedDate", ParentSystemDateFormatter},
                {"CompletionDate", ParentSystemDateFormatter},
                {"ScheduledTo", ParentSystemDateFormatter},
				{"AppearsIn", ParentAppearsInFormatter},
				{"Activities", ParentActivitiesFormatter},
				{"Comments", ParentCommentsFormatter},
				{"Description", ParentDescriptionFormatter},
				{"PerformingDelegate", ParentPerformingDelegateFormatter},
				{"ActualWorkDuration", ParentActualWorkDurationFormatter},
				{"UserActualWorkDuration", ParentUserActualWorkDurationFormatter},
			};
		}

        /// <summary>
        /// Entry point for a single cell. The column kind is checked in a fixed order: parent
        /// first, then custom field, then system field name. Any column that matches none of these
        /// yields an empty string.
        /// </summary>
        public string GetValue(Item item, long delegateID, ColumnItem column, TemplatesFields templates)
        {
            var value = "";

            var fieldName = column.Name;
            // This check comes first, so a parent column with FieldID > 0 never reaches
            // CustomFormatDic.
            if (column.Type == ColumnEnum.Parent)
            {
                value = HandleParentField(item, column);
            }
            else if (column.FieldID > 0)
            {
                // column.DataType is cast to the enum so it can be used as the dictionary key.
                var DataType = (FieldDataTypeEnum)column.DataType;
                if (CustomFormatDic.ContainsKey(DataType))
                {
                    value = CustomFormatDic[DataType](item, delegateID, column, templates);
                }
            }
            else if (SystemFieldFormatters.ContainsKey(fieldName))
            {
                // Only system formatters are wrapped in a try block. An exception here is logged
                // with the item's DocID and the column name, and the cell stays empty. Exceptions
                // from custom or parent formatters reach the caller.
                try
                {
			        value = SystemFieldFormatters[fieldName](item, column);
                }
                catch (Exception ex)
                {
                    Log.ServerLog.Error("Error in formater DocID: " + item.DocID + ", ColumnName: " + column.Name, ex);
                }
		    }
		    return value;
		}

		private string IDFormatter(Item item, ColumnItem column)
		{
			return item.DocID.ToString();
		}

		/// <summary>
		/// Reads CreatedByDelegate.Name with no null check. An exception from a null reference is
		/// caught in GetValue.
		/// </summary>
		private string CreatedByDelegateFormatter(Item item, ColumnItem column)
		{
			var value = item.CreatedByDelegate.Name;
			value = FixUsersNames(value);
			return value;
		}

		private string FromFormatter(Item item, ColumnItem column)
		{
			// A missing sender gives an empty string before the names are adjusted.
			var value = item.From?.Name ?? "";
			value = FixUsersNames(value);
			return value;
		}

		private string TOFormatter(Item item, ColumnItem column)
		{
			// Names are joined with a bare comma, and FixUsersNames then adds the space. Example:
			// "A" and "B" become "A,B" and then "A, B".
			string value = string.Join(",", item.TO.Select(x=>x.Name));
			value = FixUsersNames(value);
			return value;
		}

        private string CCFormatter(Item item, ColumnItem column)
        {
            string value = string.Join(",", item.CC.Select(x => x.Name)) ?? "";
            value = FixUsersNames(value);
            return value;
        }

        private string PriorityFormatter(Item item, ColumnItem column)
        {
            // The numeric priority becomes an enum name, and that name is the resource key for the
            // localized text. ResourceManager.GetString returns null when the key is missing.
            var value = ((PriorityEnum)item.Priority).ToString();
			var translatedValue = Resources.Enums.PriorityEnum.ResourceManager.GetString(value);
			return translatedValue;
		}

		/// <summary>
		/// Each user appears as "name:" followed by CRLF and the localized status. Users are
		/// separated by a blank line. Example with two users: "U1:\r\nS1\r\n\r\nU2:\r\nS2". A null
		/// or empty list gives "".
		/// </summary>
		private string UsersStatusFormatter(Item item, ColumnItem column)
		{
			string value = "";
            string s1 = "";

            if (item.UsersStatus != null)
            {
                if (item.UsersStatus.Count > 0)
                {
                    foreach (var userStatus in item.UsersStatus)
                    {
                        string resName = ((StatusEnum)userStatus.Status).ToString();
                        var status = Resources.Enums.StatusEnum.ResourceManager.GetString(resName);
                        value += s1 + userStatus.Name + ":\r\n" + status;
                        s1 = "\r\n\r\n";
                    }
                }
            }
            return value;
        }

		private string DocTypeFormatter(Item item, ColumnItem column)
		{
            // Only DocTypeEnum.Tasks shows as Task; every other DocType shows as Meeting.
            var value = item.DocType == (int)DocTypeEnum.Tasks ? Server.Common.Resources.Strings.Task : Server.Common.Resources.Strings.Meeting;
			return value;
		}

		private string ItemStatusFormatter(Item item, ColumnItem column)
		{
            var value = ((StatusEnum)item.ItemStatus).ToString();
			var translatedValue = Resources.Enums.StatusEnum.ResourceManager.GetString(value);

            return translatedValue;
		}

		private string StatusFormatter(Item item, ColumnItem column)
		{
            var value = ((StatusEnum)item.Status).ToString();
			var translatedValue = Resources.Enums.StatusEnum.ResourceManager.GetString(value);
			return translatedValue;
		}

		private string SubjectFormatter(Item item, ColumnItem column)
		{
            var value = item.Subject;
			return value ?? "";
		}

		private string DescriptionFormatter(Item item, ColumnItem column)
		{
			var value = FixHtml(item.Description) ?? "";
			return value;
		}

		private string AttachCountFormatter(Item item, ColumnItem column)
		{
			// A null attachment list counts as "0" rather than an empty cell.
			var value = item.Attachments == null ? "0" : item.Attachments.Count.ToString();
			return value;
		}

		private string TemplateNameFormatter(Item item, ColumnItem column)
		{
			// A Template.ID of zero or less means the item has no template. In that case the label
			// comes from DocType, where 2 gives Meeting and anything else gives Task.
			var value = item.Template.ID <= 0 ? (item.DocType == 2 ? Server.Common.Resources.Strings.Meeting : Server.Common.Resources.Strings.Task) : item.Template.Name;
            // Straight double quotes become the right curly quote ”. ParentActivitiesFormatter
            // turns curly quotes back into straight ones before it parses JSON.
            var value2 = value.Replace("\"", "”") ?? "";
            return value2;
		}

		private string FolderFormatter(Item item, ColumnItem column)
		{
			var value = "";
			if (item.Folder != null)
			{
				value = item.Folder.Name;
			}
            return value;
		}

		private string CreatedOnFormatter(Item item, ColumnItem column)
		{
			var value = GetDateString(item.CreatedOn);
			return value;
		}

		private string StartDateFormatter(Item item, ColumnItem column)
		{
			var value = GetDateString(item.StartDate);
			return value;
		}

		private string DueDateFormatter(Item item, ColumnItem column)
		{
			var value = GetDateString(item.DueDate);
			return value;
		}

		private string EndDateFormatter(Item item, ColumnItem column)
		{
			var value = GetDateString(item.EndDate);
			return value;
		}

	    private string MeetingDateFormatter(Item item, ColumnItem column)
	    {
		    // A meeting's date is its StartDate, so this gives the same text as
		    // StartDateFormatter.
		    var value = GetDateString(item.StartDate);
		    return value;
	    }

		private string OriginalDueDateFormatter(Item item, ColumnItem column)
		{
			var value = GetDateString(item.OriginalDueDate);
			return value;
		}

		private string ModifiedOnFormatter(Item item, ColumnItem column)
		{
			var value = GetDateString(item.ModifiedOn);
			return value;
		}

		private string StatusDateFormatter(Item item, ColumnItem column)
		{
			var value = GetDateString(item.StatusDate);
			return value;
		}

		private string PublishedDateFormatter(Item item, ColumnItem column)
		{
			var value = GetDateString(item.PublishedDate);
			return value;
		}

		private string CompletionDateFormatter(Item item, ColumnItem column)
		{
            string value = "";

            // A completion date is shown only when the status is Completed or
            // CompletedAfterDueDate. It is taken from ModifiedOn, because the item carries no
            // separate completion timestamp.
            if (item.ModifiedOn.HasValue && (item.Status == (long)StatusEnum.Completed || item.Status == (long)StatusEnum.CompletedAfterDueDate))
		    {
		        value = GetDateString(item.ModifiedOn);
            }
			return value;
		}

		private string ScheduledToFormatter(Item item, ColumnItem column)
		{
			var value = GetDateString(item.ScheduledTo);
			return value;
		}

		/// <summary>
		/// Subjects of the sub-items, one per line, with no trailing newline.
		/// </summary>
		private string SubItemsFormatter(Item item, ColumnItem column)
		{
		    string value = "";
		    string s1 = "";

            if (item.SubItems != null)
            {
                if (item.SubItems.Count > 0)
                {
                    foreach (var subItem in item.SubItems)
                    {
                        value = value + s1 + subItem.Subject;
                        s1 = "\r\n";
                    }
                }
            }
            return value;
		}

		/// <summary>
		/// AppearsIn holds "|"-separated "key=value" entries. Only the part after "=" is kept, and
		/// parts are joined with ", ". Example: "1=Alpha|2=Beta" gives "Alpha, Beta". Because empty
		/// pieces are removed, "x", "=b" and "a=b=c" do not split into exactly two parts and are
		/// skipped.
		/// </summary>
		private string AppearsInFormatter(Item item, ColumnItem column)
		{
		    string value = "";

            if (!string.IsNullOrWhiteSpace(item.AppearsIn))
            {
                string[] apprArr = item.AppearsIn.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                string s1 = "";
                foreach (var appr in apprArr)
                {
                    string[] apprDataArr = appr.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (apprDataArr.Length == 2)
                    {
                        value = value + s1 + apprDataArr[1];
                        s1 = ", ";
                    }
                }
            }
            return value;
        }

		private string ActivitiesFormatter(Item item, ColumnItem column)
		{
            string value = "";

            if (item.Activities != null)
		    {
		        if (item.Activities.Count > 0)
		        {
		            // Every activity except ApprovalText is listed. UserActivitiesFormatter shows
		            // the complementary comment-style entries.
		            var listActivities = item.Activities.FindAll(i => i.ActivityType != ActivityTypeEnum.ApprovalText);
                    value = GetActivitiesText(listActivities, column);
                }
		    }
            // The cut is applied to the finished text, so the last entry may be cut off mid-line.
            if (value != null && value.Length > MAX_CHAR_LENGTH)
                value = value.Substring(0, MAX_CHAR_LENGTH);
            return value;
        }

        private string UserActivitiesFormatter(Item item, ColumnItem column)
		{
            string value = "";

            if (item.Activities != null)
            {
                if (item.Activities.Count > 0)
                {
                    // Only ApprovalText and AttachComment activities are kept. For AttachComment,
                    // GetActivitiesText shows RichDescription because this formatter is registered
                    // for "Comments" and "UserActivities".
                    var listActivities = item.Activities.FindAll(i => i.ActivityType == ActivityTypeEnum.ApprovalText || i.ActivityType == ActivityTypeEnum.AttachComment);
                    value = GetActivitiesText(listActivities, column);
                }
            }
            if (value != null && value.Length > MAX_CHAR_LENGTH)
                value = value.Substring(0, MAX_CHAR_LENGTH);
            return value;
        }

		private string ActualWorkDurationFormatter(Item item, ColumnItem column)
		{
		    string value = "";
		    // double.MinValue marks "no duration", so a missing value gives "" instead of "0".
		    double value2 = double.MinValue;

            if (item.ActualWorkDuration.HasValue)
		    {
                value2 = item.ActualWorkDuration.Value;
                // When the template uses date-time values the stored figure is divided by 24 and
                // rounded to 2 decimals. Example: 36 gives 1.5. Otherwise the raw figure is
                // printed.
                if (DashboardModal.Modal.UseDateTime(item.Template.ID)) {
                    value2 = Math.Round((double)(item.ActualWorkDuration.Value / 24f), 2);
                }
            }

            if (value2 != double.MinValue)
            {
                value = value2.ToString();
            }

		    return value;
		}

		private string UserActualWorkDurationFormatter(Item item, ColumnItem column)
		{
            var value = "";
            if (item.UserActualWorkDuration != null)
		    {
                // Each "name: amount" pair is split onto two lines, and pairs are separated by a
                // blank line. Example: "A: 3, B: 5" gives "A:\n3\n\nB:\n5".
                value = item.UserActualWorkDuration.Replace(": ", ":\n").Replace(", ", "\n\n");
		    }

            return value;
        }

		/// <summary>
		/// Entries with a null Inner are skipped, and so is everything when TO is null. With
		/// exactly one recipient the cell is just an Inner name, overwritten by each entry so the
		/// last one wins. Otherwise each entry reads "Name" or "Name: InnerName" when the IDs
		/// differ, joined with ", ".
		/// </summary>
		private string PerformingDelegateFormatter(Item item, ColumnItem column)
		{
            string value = "";
		    string s1 = "";

            if (item.PerformingDelegate != null) { 
                if (item.PerformingDelegate.Count > 0)
                {
                    foreach (var pd in item.PerformingDelegate)
                    {
                        if (pd.Inner == null || item.TO == null)
                            continue;

                        if (item.TO.Count == 1)
                        {
                            value = pd.Inner.Name;
                            continue;
                        }

                        value = value + s1 + pd.Name + (pd.ID == pd.Inner.ID ? "" : ": " + pd.Inner.Name);
                        s1 = ", ";
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Days late are counted from today's UTC date back to the due date. Nothing is shown for
        /// completed items, for items with no due date, or when the count is not positive.
        /// </summary>
        private string LateTimeFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.DueDate.HasValue && item.Status != (int)StatusEnum.Completed && item.Status != (int)StatusEnum.CompletedAfterDueDate)
            {
                var dDueDate = item.DueDate.Value;
                // Convert.ToInt32 rounds to the nearest integer, with halves going to even.
                // Example: a due date at 12:00 three days ago gives 2.5 days, which becomes 2.
                var lateTime = Convert.ToInt32((DateTime.UtcNow.Date - dDueDate).TotalDays);
                value = lateTime > 0 ? lateTime.ToString() : "";
            }

            return value;
        }

        /// <summary>
        /// A stored "1" becomes the Yes caption and any other non-empty value becomes No. A null or
        /// empty value is returned unchanged.
        /// </summary>
        private string BoolFormatter(Item item, long delegateID, ColumnItem column, TemplatesFields templates)
        {
            var fieldID = column.FieldID;
            var value = item.GetCustomFieldValue(fieldID, delegateID, false, null, "he-IL");

            if (!string.IsNullOrEmpty(value))
            {
                value = value == "1" ? Resources.Captions.Yes : Resources.Captions.No;
            }

            return value;
        }

        /// <summary>
        /// The stored value must match Config.JSONDate exactly. Otherwise the cell is empty. The
        /// template decides whether a time is shown.
        /// </summary>
        private string DATEFormatter(Item item, long delegateID, ColumnItem column, TemplatesFields templates)
        {
            string value = "";
            var fieldID = column.FieldID;
            var vlue = item.GetCustomFieldValue(fieldID, delegateID, false, null, "he-IL");

            DateTime dDate = DateTime.MinValue;
            if (DateTime.TryParseExact(vlue, Config.JSONDate, null, System.Globalization.DateTimeStyles.None, out dDate))
            {
                value = GetDateOrDateTimeFormat(dDate, item.Template.ID);
            }

            return value;
        }

        /// <summary>
        /// The field definition comes from the supplied templates when they contain it, and from
        /// TemplateModal otherwise. The definition decides whether rich-text cleanup or the
        /// publicView rewrite applies.
        /// </summary>
        private string TEXTFormatter(Item item, long delegateID, ColumnItem column, TemplatesFields templates)
        {
            var fieldID = column.FieldID;
            var value = item.GetCustomFieldValue(fieldID, delegateID, false, null, "he-IL");
            Field field = null;
            if (templates != null && templates.FieldsDic != null && templates.FieldsDic.ContainsKey(column.FieldID))
            {
                field = templates.FieldsDic[column.FieldID];
            }
            else
            {
                field = (TemplateModal.Modal.GetField(column.FieldID, null));
            }

            // Cleanup runs only for MULTIPLETEXT fields whose Extra is set. Other values pass
            // through as stored, with null turned into "".
            if (value != null && field != null && field.DataType == (int)FieldDataTypeEnum.MULTIPLETEXT && !string.IsNullOrEmpty(field.Extra))
            {
                //! fix html for rich fields:
                if (value.Length > MAX_CHAR_LENGTH)
                    value = FixHtml(value).Substring(0, Math.Min(FixHtml(value).Length, MAX_CHAR_LENGTH));
                value = FixUsersNames(value);
                value = FixHtml(value);
            }
            else if (value == null)
                value = "";

            // When Extra starts with "publicView: ", the value is re-read as comma-separated
            // entries.
            if (field != null && field.Extra != null && field.Extra.StartsWith("publicView: "))
            {
                string value2 = "";
                string s1 = "";
                var value3 = item.GetCustomFieldValue(fieldID, delegateID, false, null, "he-IL");
                if (value3 != null)
                {
                    var val3 = value3.Split(',');
                    foreach (var val2 in val3)
                    {
                        // Each entry is split on "||" and only the part before "||" is kept, one
                        // per line. Example: "a||b,c||d" gives "a\nc". If no entry contains "||",
                        // the value computed above stays.
                        var tmp = val2.Split(new string[] { "||" }, StringSplitOptions.None);
                        if (tmp.Length >= 2)
                        {
                            var text = tmp[1];
                            var id = tmp[0];

                            value2 = value2 + s1 + tmp[0];
                            s1 = "\n";
                        }
                    }
                }
                if (value2 != "")
                    value = value2;
            }
            return value;
        }

        /// <summary>
        /// Only the first parent item is read. A column with FieldID &gt; 0 is matched by its data
        /// type name, and other columns by their own name. Without a matching formatter, the
        /// parent's raw field value is looked up by FieldID text or by column name.
        /// </summary>
        private string HandleParentField(Item item, ColumnItem column)
        {
            string value = "";
            if (column.FieldID > 0)
            {
                // The data type enum name (for example "BOOL") is the key, so system and custom
                // parent columns share one table.
                if (ParentFormatDic.ContainsKey(((FieldDataTypeEnum)column.DataType).ToString()))
				{
                    value = ParentFormatDic[((FieldDataTypeEnum)column.DataType).ToString()](item, column);
                }
                else
                {
                    if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
                    {
                        if (item.ParentItems[0].Fields.ContainsKey(column.FieldID.ToString()))
                        {
                            var val = item.ParentItems[0].Fields[column.FieldID.ToString()].Value;
                            value = val;
                            if (value != null && value.Length > MAX_CHAR_LENGTH)
                                value = FixHtml(value).Substring(0, Math.Min(FixHtml(value).Length, MAX_CHAR_LENGTH));
                        }
                    }
                    // FixHtml runs on every fallback path, so a missing parent or field gives ""
                    // rather than null.
                    value = FixHtml(value);
                }
            }
            else
            {
                if (ParentFormatDic.ContainsKey(column.Name))
                {
                    value = ParentFormatDic[column.Name](item, column);
                }
                else
                {
                    if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
                    {
                        if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                        {
                            var val = item.ParentItems[0].Fields[column.Name].Value;
                            value = val;
                            if (value != null && value.Length > MAX_CHAR_LENGTH)
                                value = FixHtml(value).Substring(0, Math.Min(FixHtml(value).Length, MAX_CHAR_LENGTH));
                        }
                    }
                    value = FixHtml(value);
                }
            }
            return value;
        }

        /// <summary>
        /// Same lookup as the fallback path in HandleParentField, kept as a named entry for
        /// "Description".
        /// </summary>
        private string ParentDescriptionFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    var val = item.ParentItems[0].Fields[column.Name].Value;
                    value = val;
                    if (value != null && value.Length > MAX_CHAR_LENGTH)
                        value = FixHtml(value).Substring(0, Math.Min(FixHtml(value).Length, MAX_CHAR_LENGTH));
                }
            }
            value = FixHtml(value);
            return value;
        }

        /// <summary>
        /// The parent's stored value is appended to "YesNo" to form a resource key, which is looked
        /// up in the Strings culture. A missing key gives "".
        /// </summary>
        private string ParentBoolFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                 if (item.ParentItems[0].Fields.ContainsKey(column.FieldID.ToString()))
                 {
                     ParentFieldValue val = item.ParentItems[0].Fields[column.FieldID.ToString()];
                    value = Server.Common.Resources.Strings.ResourceManager.GetString("YesNo" + val.Value, Server.Common.Resources.Strings.Culture);
                }
            }

            if (string.IsNullOrEmpty(value))
                value = "";

            return value;
        }

        /// <summary>
        /// Parent dates are stored as text. The string overloads accept either Config.JSONDate or
        /// Config.JSONDateNoT, and text matching neither gives "".
        /// </summary>
        private string ParentDateFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                 if (item.ParentItems[0].Fields.ContainsKey(column.FieldID.ToString()))
                 {
                     var dateValue = item.ParentItems[0].Fields[column.FieldID.ToString()].Value;
                     if (DashboardModal.Modal.UseDateTime(item.Template.ID)) {
                         value = GetDateTimeFormat(dateValue);
                     } else {
                         value = GetDateFormat(dateValue);
                     }
                }
            }

            if (string.IsNullOrEmpty(value))
                value = "";

            return value;
        }

        /// <summary>
        /// Float values are shown exactly as stored on the parent, with no reformatting.
        /// </summary>
        private string ParentFloatFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.FieldID.ToString()))
                {
                    var val = item.ParentItems[0].Fields[column.FieldID.ToString()].Value;
                    value = val;
                }
            }

            if (string.IsNullOrEmpty(value))
                value = "";

            return value;
        }

        private string ParentDocIDFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    var val = item.ParentItems[0].Fields[column.Name].Value;
                    value = val;
                }
            }
            return value;
        }

        /// <summary>
        /// The stored text must parse as an int before it is mapped to a localized priority.
        /// Non-numeric text leaves the cell empty.
        /// </summary>
        private string ParentPriorityFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
			{
                
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
				{
                    var val = item.ParentItems[0].Fields[column.Name].Value;
                    int intVal;
                    if (int.TryParse(val, out intVal))
					{
					    
					    value = Resources.Enums.PriorityEnum.ResourceManager.GetString(((PriorityEnum)(intVal)).ToString());
				    }
				}
            }
            return value;
        }

        /// <summary>
        /// Same approach as ParentPriorityFormatter, using the status enum and the status
        /// resources.
        /// </summary>
        private string ParentStatusFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
			{
			
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
				{
                    var val = item.ParentItems[0].Fields[column.Name].Value;
                    int intVal;
                    if (int.TryParse(val,out intVal))
					{
					    value = Resources.Enums.StatusEnum.ResourceManager.GetString(((StatusEnum)(intVal)).ToString());
				    }
                }
            }
            return value;
        }

        /// <summary>
        /// A stored "1" is shown as Task and any other value as Meeting.
        /// </summary>
        private string ParentDocTypeFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
			{
				
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
				{
                    ParentFieldValue val = item.ParentItems[0].Fields[column.Name];
                    value = val.Value == "1" ? Server.Common.Resources.Strings.Task : Server.Common.Resources.Strings.Meeting;
				}
            }
            return value;
        }

        /// <summary>
        /// The literal names "Task" and "Meeting" are localized. Real template names are shown
        /// unchanged.
        /// </summary>
        private string ParentTemplateNameFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    var val = item.ParentItems[0].Fields[column.Name].Value;
                    if (val == "Task") val = Server.Common.Resources.Strings.Task;
                    else if (val == "Meeting") val = Server.Common.Resources.Strings.Meeting;
                    value = val;
                }
            }
            return value;
        }

        /// <summary>
        /// Every system date column on the parent uses the date-time format when the child item's
        /// template calls for it, and the plain date format otherwise.
        /// </summary>
        private string ParentSystemDateFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    var val = item.ParentItems[0].Fields[column.Name].Value;

                    if (DashboardModal.Modal.UseDateTime(item.Template.ID)) {
                        value = GetDateTimeFormat(val);
                    } else {
                        value = GetDateFormat(val);
                    }
                }
            }

            if (string.IsNullOrEmpty(value))
                value = "";

            return value;
        }

        /// <summary>
        /// Parses the parent's "|"-separated "key=value" text like AppearsInFormatter, appending
        /// the part after "=" of each two-part entry in order.
        /// </summary>
        private string ParentAppearsInFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    var val = item.ParentItems[0].Fields[column.Name].Value;
                    value = val;
                }
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                string[] apprArr = value.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                value = "";
                string s1 = "";
                foreach (var appr in apprArr)
                {
                    string[] apprDataArr = appr.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (apprDataArr.Length == 2)
                    {
                        value = value + s1 + apprDataArr[1];
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// The parent stores its activities as JSON under the fixed key "Activities", whatever the
        /// column is named. Curly quotes are restored to straight ones before parsing. ApprovalText
        /// entries are left out, and the result is cut to MAX_CHAR_LENGTH.
        /// </summary>
        private string ParentActivitiesFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey("Activities"))
                {
                    string val = item.ParentItems[0].Fields["Activities"].Value;
                    var listActivities = (JSONHelper.ToObject<List<Activity>>(val.Replace("”", "\"")));
                    if (listActivities != null && listActivities.Count > 0)
                    {
                        var listActivities2 = listActivities.FindAll(i => i.ActivityType != ActivityTypeEnum.ApprovalText);
                        value = GetActivitiesText(listActivities2, column);
                    }
                }
                if (value != null && value.Length > MAX_CHAR_LENGTH)
                    value = value.Substring(0, MAX_CHAR_LENGTH);
            }
            return value;
        }

        /// <summary>
        /// Reads the same JSON as ParentActivitiesFormatter but keeps only ApprovalText entries.
        /// </summary>
        private string ParentCommentsFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey("Activities"))
                {
                    string val = item.ParentItems[0].Fields["Activities"].Value;
                    var listActivities = (JSONHelper.ToObject<List<Activity>>(val.Replace("”", "\"")));
                    if (listActivities != null && listActivities.Count > 0)
                    {
                        var listActivities2 = listActivities.FindAll(i => i.ActivityType == ActivityTypeEnum.ApprovalText);
                        value = GetActivitiesText(listActivities2, column);
                    }
                }
                if (value != null && value.Length > MAX_CHAR_LENGTH)
                    value = value.Substring(0, MAX_CHAR_LENGTH);
            }
            return value;
        }

        /// <summary>
        /// The stored text must parse as a float. When the template uses date-time values it is
        /// divided by 24 and rounded to 2 decimals, as in ActualWorkDurationFormatter.
        /// </summary>
        private string ParentActualWorkDurationFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    string val = item.ParentItems[0].Fields[column.Name].Value;
                    string val2 = "";
                    float floatVal;
                    if (!string.IsNullOrEmpty(val) && float.TryParse(val, out floatVal))
                    {
                        value = floatVal.ToString();
                        if (DashboardModal.Modal.UseDateTime(item.Template.ID)) {
                            value = Math.Round((double)(floatVal / 24f), 2).ToString();
                        }
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// The same line layout as UserActualWorkDurationFormatter, applied to the parent's stored
        /// text.
        /// </summary>
        private string ParentUserActualWorkDurationFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    string val = item.ParentItems[0].Fields[column.Name].Value;
                    if (!string.IsNullOrEmpty(val))
                    {
                        value = val.Replace(": ", ":\n").Replace(", ", "\n\n");
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// The stored text is ","-separated entries of the form "name|inner". If the parent's TOIds
        /// field holds a single comma-separated entry, the cell is the inner part of the last valid
        /// entry. Otherwise each entry gives "name" or "name: inner", one per line.
        /// </summary>
        private string ParentPerformingDelegateFormatter(Item item, ColumnItem column)
        {
            string value = "";
            if (item.ParentItems != null && item.ParentItems.Count > 0 && item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
            {
                if (item.ParentItems[0].Fields.ContainsKey(column.Name))
                {
                    string val = item.ParentItems[0].Fields[column.Name].Value;
                    string s1 = "";
                    if (!string.IsNullOrEmpty(val))
                    {
                        var list = val.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        foreach (var o in list)
                        {
                            var pd = o.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            if (pd.Count > 1)
                            {
                                if (item.ParentItems[0].Fields["TOIds"].Value.Split(new string[] { "," }, StringSplitOptions.None).ToList().Count == 1)
                                {
                                    value = pd[1];
                                }
                                else {
                                    value = value + s1 + pd[0] + (pd[0] == pd[1] ? "" : ": " + pd[1]);
                                    s1 = "\n";
                                }
                            }
                        }
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Drops the literal "&amp;#44;" sequences and puts a space after each comma. Doubled
        /// spaces produced that way are then collapsed. Example: "A, B,C" becomes "A,  B, C" and
        /// then "A, B, C".
        /// </summary>
        private string FixUsersNames(string text)
        {
            text = text.Replace("&#44;", "");
            text = text.Replace(",", ", ");
            text = text.Replace(",  ", ", ");

            return text;
        }

        /// <summary>
        /// A null input becomes "". Tags are stripped by the Aspose-based helper, and non-breaking
        /// spaces become plain spaces.
        /// </summary>
        private string FixHtml(string str)
        {
            string value = str ?? "";
            value = AsHtmlHelper.HtmlStripTags(value);
            value = value.Replace('\u00A0', ' ');

            return value;
        }

        /// <summary>
        /// Applies the principal's DateFormat as a whole, time included, whereas GetDateFormat
        /// keeps only a day or month order. A null date gives an empty string.
        /// </summary>
        private string GetDateString(DateTime? date)
        {
            string value = string.Empty;
            var principal = PrincipalInfo.GetPrincipal();
            if (date.HasValue)
            {
                value = date.Value.ToString(principal.DateFormat);
            }
            return value;
        }

        /// <summary>
        /// Each activity is rendered as its date, then CRLF, then the user and the HTML-stripped
        /// text. Activities are separated by a blank line. An empty list gives "".
        /// </summary>
        private string GetActivitiesText(List<Activity> activities, ColumnItem column)
        {
            string value = "";
            string s1 = "";
            foreach (var item in activities)
            {
                string sysText = item.SysText;
                if (item.ActivityType == ActivityTypeEnum.AttachComment)
                {
                    // In the Comments and UserActivities columns an attached comment shows its
                    // RichDescription instead of the system text.
                    if (column.Name == "Comments" || column.Name == "UserActivities")
                    {
                        sysText = item.RichDescription;
                    }
                }

                // No template ID is passed here, so the date-or-time choice uses the default of 0.
                value = value + s1 + GetDateOrDateTimeFormat((DateTime)item.CreatedOn) + "\r\n" + item.SysUser + " " + FixHtml(sysText);
                s1 = "\r\n\r\n";
            }
            return value;
        }

        /// <summary>
        /// Reads the date-time setting for the given template, where 0 is the default used when
        /// none is known, and delegates to the matching DateTime overload.
        /// </summary>
        private string GetDateOrDateTimeFormat(DateTime dateTime, long templateID = 0)
        {
            bool useDateTime = DashboardModal.Modal.UseDateTime(templateID); 
			string format = useDateTime ? GetDateTimeFormat(dateTime) : GetDateFormat(dateTime);
			return format;
		}

        /// <summary>
        /// Only two layouts are produced. Month-first applies when the principal's format starts
        /// with "MM/dd/yyyy", and day-first applies otherwise. Any time part is dropped. Example:
        /// "MM/dd/yyyy HH:mm" gives "MM/dd/yyyy".
        /// </summary>
        private string GetDateFormat(DateTime dateTime)
        {
            var principal = PrincipalInfo.GetPrincipal();
            string strFormat = "dd/MM/yyyy";
            if (principal.DateFormat != null && principal.DateFormat.StartsWith("MM/dd/yyyy"))
            {
                strFormat = "MM/dd/yyyy";
            }
            var value = dateTime.ToString(strFormat);
            return value;
        }

        /// <summary>
        /// Uses the principal's full format. It falls back to "dd/MM/yyyy HH:mm" when there is no
        /// principal or no format.
        /// </summary>
        private string GetDateTimeFormat(DateTime dateTime)
        {
            var principal = PrincipalInfo.GetPrincipal();
            string strFormat = "dd/MM/yyyy HH:mm";
            if (principal != null &&  principal.DateFormat != null)
            {
                strFormat = principal.DateFormat;
            }
            var value = dateTime.ToString(strFormat);
            return value;
        }

        /// <summary>
        /// Tries Config.JSONDate first and then Config.JSONDateNoT. Text matching neither,
        /// including null, gives "".
        /// </summary>
        public string GetDateTimeFormat(string sDateTime)
        {
            DateTime dateTime;
            string dateFormat = "";
            if (DateTime.TryParseExact(sDateTime, Config.JSONDate, null, System.Globalization.DateTimeStyles.None, out dateTime))
            {
                dateFormat = GetDateTimeFormat(dateTime);

            }
            else if (DateTime.TryParseExact(sDateTime, Config.JSONDateNoT, null, System.Globalization.DateTimeStyles.None, out dateTime))
            {
                dateFormat = GetDateTimeFormat(dateTime);
            }
            return dateFormat;
        }

        /// <summary>
        /// Same two-pattern parse as the date-time overload, but the result is rendered through
        /// GetDateFormat.
        /// </summary>
        public string GetDateFormat(string sDateTime)
        {
            DateTime dateTime;
            string dateFormat = "";
            if (DateTime.TryParseExact(sDateTime, Config.JSONDate, null, System.Globalization.DateTimeStyles.None, out dateTime))
            {
                dateFormat = GetDateFormat(dateTime);
            }
            else if (DateTime.TryParseExact(sDateTime, Config.JSONDateNoT, null, System.Globalization.DateTimeStyles.None, out dateTime))
            {
                dateFormat = GetDateFormat(dateTime);
            }
            return dateFormat;
        }
    }
}
