/*
 * Holds the settings of one report (requesting principal, optional delegate, template field
 * metadata, grouping and sort choices) and supplies the shared logic that turns items into report
 * rows. The constructor normalizes the grouping keys. GroupItems then optionally duplicates items
 * per grouping value and builds a two-level tree of ExcelItemsGroup. SortItems orders the leaf
 * lists, and CalcAggregates adds per-column totals to every level. GetValue is the central
 * extractor behind grouping, sorting, aggregation and item copying; FixValue and GetGroupingValue
 * turn its raw strings into group keys and labels. CalcAggregates does nothing until
 * CreateFieldsPropertiesDic has filled FieldsPropertiesDic, and SortItems expects the two-level
 * tree that GroupItems returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Reports;
using System.Drawing;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Common.Types;
using SelraNia.Shared.Resources;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Common.Logging;
using Field = SelraNia.Shared.Web.Common.Entities.Templates.Field;
using LookupValue = SelraNia.Shared.Web.Common.Entities.Templates.LookupValue;

namespace SelraNia.Server.Logic
{
    public class BaseReportLogic
    {
        public readonly int MAX_CHAR_LENGTH = 32700;
        public readonly string NOT_FOR_EDIT = "NotForEdit";
        public string tempFilePath = "";
        /// <summary>
        /// Prefix for the links built by GetDashboardURL; a non-empty value also makes the
        /// constructor read the ItemLinkUserNumber server setting.
        /// </summary>
        public string BaseUrl = "";
        /// <summary>
        /// Stays -1 unless the caller passes a delegate. A positive value makes the license check
        /// use the delegate; it is also the user whose templates, folders and view are fetched.
        /// </summary>
        public long DelegateID = -1;
        /// <summary>
        /// When Delegate is null, the principal supplies the language and date format, so it must
        /// then be non-null for GetLang and is checked for null in the date formatters.
        /// </summary>
        public PrincipalItem Principal;
        /// <summary>
        /// When set, this takes precedence over Principal for language (GetLang) and for both date
        /// formatters, even when its own DateFormat is null.
        /// </summary>
        public PrincipalItem Delegate;
        public int NumberOfNewLines = 5;

        public SelraNia.Shared.Web.Common.Entities.Reports.ReportDesign Design;

        /// <summary>
        /// Template and field metadata. GetValue, SetValue, FixValue, CopyItems and the grouping
        /// label methods index FieldsDic directly, so every numeric field ID that reaches them must
        /// be present or the indexer throws KeyNotFoundException.
        /// </summary>
        public TemplatesFields TemplatesFields;
        public bool UseDateTime;
        /// <summary>
        /// Only indexes 0 and 1 are read by the grouping code. After constructor normalization a
        /// key is a built-in name, "CF_&lt;id&gt;", "ParentItem_&lt;name&gt;",
        /// "ParentItem_CF_&lt;id&gt;" or "SubParentGrouping".
        /// </summary>
        public List<GroupingItem> GroupingField = new List<GroupingItem>();
        public string SortField = "";
        /// <summary>
        /// SortItemsInner multiplies comparison results by this value, so 1 gives ascending order
        /// and -1 gives descending order.
        /// </summary>
        public int SortOrder = 1;
        public byte[] OldFile;
        public int reportUserIDLink;
        public bool SupportClientExcelHyperlink;
        public long itemsCount;
        /// <summary>
        /// Filled by GetFolders with full path names such as "A/B"; foldersDic stays null until the
        /// first FolderName or ParentFolderName lookup or a GetFoldersList call.
        /// </summary>
        public List<SelraNia.Common.Entities.FolderItem> foldersList;
        public Dictionary<long, SelraNia.Common.Entities.FolderItem> foldersDic;
        /// <summary>
        /// Columns that SortItemsInner always compares as text, even when both values parse as
        /// numbers; for example, subjects "10" and "9" sort as strings, not as numbers.
        /// </summary>
        public List<string> stringFields = new List<string>() { "Subject", "Description", "DescriptionText", "Activities", "UserActivities", "Comments", "ParentItem_Subject", 
            "ParentItem_Description", "ParentItem_DescriptionText", "ParentItem_Activities", "ParentItem_Comments" };

        /// <summary>
        /// Set once in the constructor from the dashboard license check for the delegate when
        /// DelegateID is positive, otherwise for the principal.
        /// </summary>
        public bool IsLicenseExcel;

        public Dictionary<long, FieldsRelation> ResponseFieldsDic = new Dictionary<long, FieldsRelation>();
        /// <summary>
        /// Keyed by the column name that CreateFieldsPropertiesDic builds ("ParentItem_" prefix
        /// when needed, then the built-in name or "CF_&lt;id&gt;"). One column can carry several
        /// entries, and each entry yields its own aggregate.
        /// </summary>
        public Dictionary<string, List<FieldProperties>> FieldsPropertiesDic = new Dictionary<string, List<FieldProperties>>();
        public Dictionary<long, ColumnItem> ColumnsDic = new Dictionary<long, ColumnItem>();

        public string dateFormat = "dd/MM/yyyy";
        public string dateTimeFormat = "dd/MM/yyyy HH:mm";
        /// <summary>
        /// When true, FixRtlText rewrites text that starts with non-letters followed by Hebrew
        /// letters; when false, FixRtlText returns its input unchanged.
        /// </summary>
        public bool isPdf = false;
        public const int MAX_CELL_LINES = 32;

        /// <summary>
        /// Copies the arguments into fields, rewrites each grouping key into a form that
        /// GroupItems, GetValue and SetValue can parse, then reads the Excel license flag and two
        /// link settings. The GroupingItem objects passed in are edited in place. When the first
        /// key is a parent key, GroupingField becomes a new two-entry list instead of the caller's
        /// list.
        /// </summary>
        public BaseReportLogic(long delegateID, PrincipalItem principal, TemplatesFields templatesFieldsFields, bool useDateTime, List<GroupingItem> groupingField,
            string sortField, int sortOrder, SelraNia.Shared.Web.Common.Entities.Reports.ReportDesign design, byte[] oldFile = null, string baseUrl = "", int numberOfNewLines = 5, PrincipalItem delegateItem = null)
        {
            BaseUrl = baseUrl;
            DelegateID = delegateID;
            Principal = principal;
            TemplatesFields = templatesFieldsFields;
            UseDateTime = useDateTime;
            OldFile = oldFile;
            NumberOfNewLines = numberOfNewLines;
            SortField = sortField;
            SortOrder = sortOrder;
            Delegate = delegateItem;
            Design = design;
            var calc = SelraNia.Server.Data.Dashboard.FilesModal.Modal;
            // Fix Parent grouping
            for (int i = 0; i < groupingField.Count; i++)
            {
                // Keys are split on underscores. A parent key with more than two parts becomes
                // "ParentItem_CF_<last part>". Any other key that contains an underscore is cut to
                // its last part, so "CF_42" becomes "42" here and regains the "CF_" prefix a few
                // lines below.
                var splitted = groupingField[i].Grouping.Split('_');
                if (splitted.Length > 1)
                {
                    if (splitted[0] == "ParentItem")
                    {
                        // A parent key in first place replaces the whole list with that key plus a
                        // "SubParentGrouping" level, so any second grouping the user chose is
                        // dropped. The loop then goes on with the new list, whose second key has
                        // no underscore and is left as it is.
                        if (i == 0)
                        {
                            groupingField = new List<GroupingItem>() { groupingField[i] };
                            groupingField.Add(new GroupingItem(true, "SubParentGrouping"));
                        }
                        // A two-part parent key such as "ParentItem_Subject" is kept unchanged;
                        // only keys like "ParentItem_CF_42" are rebuilt here.
                        if (splitted.Length > 2)
                        {
                            groupingField[i].Grouping = splitted[0] + "_CF_" + splitted[splitted.Length - 1];
                        }
                    }
                    else
                    {
                        groupingField[i].Grouping = splitted[splitted.Length - 1];
                    }
                }
                // Normalization stops at the first empty or NoGrouping key, so any later entries
                // keep their raw text; the grouping methods likewise treat NoGrouping in first
                // place as no grouping at all.
                if (groupingField[i].Grouping == "" || groupingField[i].Grouping == GroupingEnum.NoGrouping.ToString() || groupingField[i].Grouping == ("ParentItem_" + GroupingEnum.NoGrouping.ToString()))
                {
                    break;
                }
                int fieldID;
                // A purely numeric key is read as a custom field ID and given the "CF_" prefix,
                // for example "17" becomes "CF_17"; this matches the "CF_<id>" form that GetValue
                // splits on underscores.
                bool isInt = int.TryParse(groupingField[i].Grouping, out fieldID);
                groupingField[i].Grouping = isInt ? "CF_" + groupingField[i].Grouping : groupingField[i].Grouping;
            }
            GroupingField = groupingField;
            // The license is checked for the delegate when one is given, otherwise for the
            // principal, so Principal must not be null when DelegateID is not positive.
            if (DelegateID > 0)
                IsLicenseExcel = DashboardModal.Modal.IsLicenseExcel(DelegateID);
            else
                IsLicenseExcel = DashboardModal.Modal.IsLicenseExcel(Principal.PrincipalID);
            try
            {
                // The item-link user number is only needed for dashboard links, so it is read only
                // when a base URL exists. A failed read is logged and leaves reportUserIDLink at
                // 0, which GetDashboardURL ignores.
                if (!String.IsNullOrEmpty(BaseUrl))
                    reportUserIDLink = SettingsModal.Modal.GetServerSettings("ItemLinkUserNumber", 0);
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Failed retreiving reportUserIDLink", ex);
            }
            // Read on every construction; GetClientURL consults it to decide whether ID columns
            // get a client link.
            SupportClientExcelHyperlink = SettingsModal.Modal.GetServerSettings("SupportClientExcelHyperlink", false);
        }

        /// <summary>
        /// Loads the view for DelegateID and passes it to the overload below; a null view simply
        /// disables label matching for built-in columns.
        /// </summary>
        protected Dictionary<string, ABFieldsLabel> GetFieldsLabels(List<ColumnItem> columns, long viewID)
        {
            ViewItem view = SelraNia.Server.Data.Dashboard.DashboardModal.Modal.GetView(DelegateID, viewID, false);

            return GetFieldsLabels(columns, view);
        }

        /// <summary>
        /// Maps column keys to template labels: built-in columns (FieldID -1) are keyed by name,
        /// custom columns by the field ID as text. Any exception, including a duplicate key from
        /// two columns with the same field ID, is logged, and the labels gathered up to that point
        /// are returned.
        /// </summary>
        protected Dictionary<string, ABFieldsLabel> GetFieldsLabels(List<ColumnItem> columns, ViewItem view)
        {
            Log.GetLog().DebugFormat("Entering GetFieldsLabels viewID : {0}, delegateID : {1}", view?.ViewID, DelegateID);

            Dictionary<string, ABFieldsLabel> fieldsLabelsDic = new Dictionary<string, ABFieldsLabel>();
            bool viewHaveOnlyOneTemplate = false;
            long templateID = 0;
            try
            {
                // The view's query lists the template types it covers; only a view with exactly
                // one type gives a single template against which built-in column labels can be
                // matched.
                if (view != null && view.Query.Types.Count == 1)
                {
                    viewHaveOnlyOneTemplate = true;
                    templateID = view.Query.Types[0];
                }
                if (TemplatesFields != null && TemplatesFields.FieldsLabels != null)
                {
                    foreach (ColumnItem column in columns)
                    {
                        ABFieldsLabel fieldLabel = null;
                        string key = null;
                        // Built-in columns share their names across templates, so a label is
                        // looked up only when the view is limited to one template; otherwise the
                        // column keeps its default heading.
                        if (column.FieldID == -1)
                        {
                            if (viewHaveOnlyOneTemplate)
                            {
                                key = column.Name;
                                fieldLabel = TemplatesFields.FieldsLabels.Where(f => f.TemplateID == templateID && f.Name == column.Name).FirstOrDefault();
                            }
                        }
                        else
                        {
                            key = column.FieldID.ToString();
                            // Custom fields have a global ID, so the first label with that ID is
                            // used whatever template it belongs to.
                            fieldLabel = TemplatesFields.FieldsLabels.Where(f => f.FieldID == column.FieldID).FirstOrDefault();
                        }
                        if (fieldLabel != null)
                        {
                            fieldsLabelsDic.Add(key, fieldLabel);
                        }
                    }
                }
                else
                    Log.GetLog().DebugFormat("FieldsLabels in TemplatesFields is null, Column have not been replaced with labels");
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("GetFieldsLabels faild!!!, Column have not been replaced with labels", ex);
            }

            Log.GetLog().DebugFormat("Exiting GetFieldsLabels");
            return fieldsLabelsDic;
        }

        /// <summary>
        /// Builds the dashboard link for an item from BaseUrl, the document ID and a user ID. By
        /// default the link carries JSON-like Selected and ExtraParams values; the
        /// SupportOldExcelVersions setting switches it to plain p, DocID and UserID query
        /// parameters.
        /// </summary>
        public string GetDashboardURL(string docID, string delegateID)
        {
            // A negative ItemLinkUserNumber setting replaces the caller's delegate ID in the link;
            // zero or a positive value leaves it unchanged.
            if (reportUserIDLink < 0)
            {
                delegateID = reportUserIDLink.ToString();
            }
            string dashboardURL = BaseUrl + "?Selected={\"DelegateID\":" + delegateID + "}&ExtraParams={\"DocID\":" + docID + ",\"Page\":\"Item\"}";
            if (SettingsModal.Modal.GetServerSettings("SupportOldExcelVersions", false))
            {
                dashboardURL = BaseUrl + "?p=Item&DocID=" + docID + "&UserID=" + delegateID;
            }
            return dashboardURL;
        }

        /// <summary>
        /// Builds a link in the client's own scheme from delegate and document IDs. For ID columns
        /// (isID true) the link is returned only when SupportClientExcelHyperlink is on; otherwise
        /// an empty string tells the caller to write no link.
        /// </summary>
        public string GetClientURL(string docID, string delegateID, bool isID = false)
        {
            string clientURL = "selrania://" + delegateID + "/" + docID;
            if (isID && !SupportClientExcelHyperlink)
                clientURL = "";
            return clientURL;
        }

        /// <summary>
        /// Maps each column's FieldID to its index. Built-in columns all share FieldID -1, so only
        /// the last of them keeps an entry, and any duplicate ID keeps its last position.
        /// </summary>
        public static Dictionary<long, int> GetColumnsPosDic(List<ColumnItem> columns)
        {
            var colsDic = new Dictionary<long, int>();
            for (int i = 0; i < columns.Count; i++)
            {
                colsDic[columns[i].FieldID] = i;
            }
            return colsDic;
        }

        /// <summary>
        /// Moves any column whose template field has a parent column placed after it to the
        /// position just after that parent. Example: [child, X, parent] becomes [X, parent, child].
        /// Errors are logged, and the list may then be only partly reordered.
        /// </summary>
        public void FixParentFieldOrder(List<ColumnItem> columns)
        {
            try
            {
                // Fix possible order problem for parent buried fields
                Dictionary<long, int> colsDic = GetColumnsPosDic(columns);
                // Walking from the end means a moved column lands at a higher index and is not
                // visited again, while the earlier indexes still to be visited do not shift.
                for (int i = columns.Count - 1; i >= 0; i--)
                {
                    var column = columns[i];
                    if (TemplatesFields != null && TemplatesFields.FieldsDic != null && TemplatesFields.FieldsDic.ContainsKey(column.FieldID))
                    {
                        Field field = TemplatesFields.FieldsDic[column.FieldID];
                        if (field != null && field.ParentID > 0 && colsDic.ContainsKey(field.ParentID))
                        {
                            if (colsDic.ContainsKey(column.FieldID) && colsDic[column.FieldID] < colsDic[field.ParentID])
                            {
                                columns.RemoveAt(i);
                                // Example: the parent at index 2 moves to index 1 once the child
                                // at index 0 is removed, so inserting at 2 places the child
                                // directly after it.
                                int newPos = colsDic[field.ParentID]; // the parent moved up one place with the removal: this is the place after it
                                if (newPos >= columns.Count)
                                {
                                    columns.Add(column);
                                }
                                else
                                {
                                    columns.Insert(newPos, column);
                                }
                                // Insertion shifts every later column, so positions are rebuilt
                                // before the next parent look-up.
                                colsDic = GetColumnsPosDic(columns);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Error in FixParentFieldOrder", ex);
            }
        }

        /// <summary>
        /// Groups the field properties by column name, so CalcAggregates can find them per column.
        /// Entries are appended, so calling this twice with the same list doubles every aggregate.
        /// A built-in DocID entry is stored under "ID".
        /// </summary>
        public void CreateFieldsPropertiesDic(List<FieldProperties> fieldsProperties)
        {
            foreach (var fp in fieldsProperties)
            {
                string parentPrefix = fp.Type == ColumnEnum.ParentItemColumn ? "ParentItem_" : "";
                string columnName = parentPrefix + (fp.FieldID == -1 ? fp.Name : "CF_" + fp.FieldID);
                columnName = columnName == "DocID" && fp.FieldID == -1 ? "ID" : columnName;

                if (!FieldsPropertiesDic.ContainsKey(columnName))
                {
                    FieldsPropertiesDic.Add(columnName, new List<FieldProperties>());
                }
                FieldsPropertiesDic[columnName].Add(fp);
            }
        }

        /// <summary>
        /// The delegate's language wins when a delegate is set; the returned culture name is
        /// compared with "he-IL" to pick Hebrew titles and prefixes.
        /// </summary>
        public string GetLang()
        {
            if (Delegate == null)
                return Principal.Lang;
            else
                return Delegate.Lang;
        }

        /// <summary>
        /// For every column that has field properties, computes its aggregates on the whole tree,
        /// tagging each result with the column's index in the columns list. Nothing happens while
        /// FieldsPropertiesDic is empty. The group object is modified in place; the ref only passes
        /// the same reference.
        /// </summary>
        public void CalcAggregates(List<ColumnItem> columns, ref ExcelItemsGroup groupedItems)
        {
            Log.ServerLog.Debug("Entering CalcAggregates");

            if (FieldsPropertiesDic.Keys.Count > 0)
            {
                for (int i = 0; i < columns.Count; i++)
                {
                    ColumnItem column = columns[i];
                    string parentPrefix = column.Type == ColumnEnum.ParentItemColumn ? "ParentItem_" : "";
                    // Builds the same key as CreateFieldsPropertiesDic so the look-up matches; for
                    // example, a parent custom field 42 gives "ParentItem_CF_42".
                    string columnName = parentPrefix + (column.FieldID == -1 ? column.Name : "CF_" + column.FieldID);

                    if (FieldsPropertiesDic.ContainsKey(columnName))
                    {
                        var fieldProperties = FieldsPropertiesDic[columnName];
                        CalcAggregatesInner(groupedItems, fieldProperties, i);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one ExcelAggregateItem per active aggregate to this group, computed over every item
        /// beneath it. A group with subgroups first collects all descendant items, then recurses
        /// into subgroups marked HasGrouping, so NoGrouping leaf wrappers get no totals of their
        /// own while real second-level groups do.
        /// </summary>
        public void CalcAggregatesInner(ExcelItemsGroup excelItemsGroup, List<FieldProperties> fieldProperties, int index)
        {
            List<Item> items = excelItemsGroup.Items;
            if (excelItemsGroup.SubGrouping != null)
            {
                items = GetItemsFromGroup(excelItemsGroup);
                foreach (var key in excelItemsGroup.SubGrouping.Keys)
                {
                    ExcelItemsGroup excelItemsGroupInner = excelItemsGroup.SubGrouping[key];
                    if (excelItemsGroupInner.HasGrouping)
                        CalcAggregatesInner(excelItemsGroupInner, fieldProperties, index);
                }
            }

            foreach (var fp in fieldProperties)
            {
                if (fp.AggregateType != AggregateTypeEnum.NoAggregate)
                {
                    string lang = GetLang();
                    // The title follows GetLang: Hebrew for "he-IL", English for any other
                    // language.
                    string title = lang == "he-IL" ? fp.HebrewAggregateTitle : fp.EnglishAggregateTitle;

                    ExcelAggregateItem eai = new ExcelAggregateItem()
                    {
                        ColumnIndex = index,
                        Title = title
                    };

                    float aggregateValue = 0;
                    float aggregateCount = 0;
                    string value = "";
                    float fValue;
                    // Marks that MIN or MAX has seen a number, so the first parsed value is always
                    // taken instead of being compared with the starting 0.
                    bool isFirstMINorMAX = false;
                    Dictionary<string, int> countItemValues = new Dictionary<string, int>();

                    string columnName = (fp.Type == ColumnEnum.ParentItemColumn ? "ParentItem_" : "") +
                                (fp.FieldID == -1 ? fp.Name : "CF_" + fp.FieldID);
                    for (int i = 0; i < items.Count; i++)
                    {
                        var item = items[i];

                        switch (fp.AggregateType)
                        {
                            // Counts items whose value is not empty. toCountValue keeps select
                            // fields as their stored text, and the empty noneValue makes a missing
                            // value count as nothing.
                            case AggregateTypeEnum.COUNT:
                                value = GetValue(item, columnName, "", true, true, false, null);
                                if (!String.IsNullOrEmpty(value))
                                {
                                    aggregateValue++;
                                }
                                break;
                            case AggregateTypeEnum.SUM:
                                // With isAggregate set, GetValue returns a select field as the sum
                                // of the integer keys of its chosen options; values that do not
                                // parse as float add nothing.
                                value = GetValue(item, columnName, "", false, true, false, null);
                                if (float.TryParse(value, out fValue))
                                {
                                    aggregateValue += fValue;
                                }
                                break;
                            case AggregateTypeEnum.AVG:
                                value = GetValue(item, columnName, "", false, true, false, null);
                                if (float.TryParse(value, out fValue))
                                {
                                    aggregateValue += fValue;
                                    aggregateCount++;
                                }
                                // The division happens at the last item, whether or not that item
                                // parsed. Example: values "2", "x", "4" give a sum of 6 over a
                                // count of 2, so the result is 3. With no numeric values the
                                // result stays 0.
                                if ((i == items.Count - 1) && (aggregateCount > 0)) // if the last
                                {
                                    aggregateValue = aggregateValue / aggregateCount;
                                }
                                break;
                            case AggregateTypeEnum.MIN:
                                value = GetValue(item, columnName, "", false, true, false, null);
                                if (float.TryParse(value, out fValue))
                                {
                                    // When no value parses, MIN and MAX stay 0. Otherwise the
                                    // first number starts the run, and later values replace it
                                    // only if they are lower (MIN) or higher (MAX).
                                    if (!isFirstMINorMAX || aggregateValue > fValue)
                                    {
                                        aggregateValue = fValue;
                                        isFirstMINorMAX = true;
                                    }
                                }
                                break;
                            case AggregateTypeEnum.MAX:
                                value = GetValue(item, columnName, "", false, true, false, null);
                                if (float.TryParse(value, out fValue))
                                {
                                    if (!isFirstMINorMAX || aggregateValue < fValue)
                                    {
                                        aggregateValue = fValue;
                                        isFirstMINorMAX = true;
                                    }
                                }
                                break;
                            case AggregateTypeEnum.COUNTITEM:
                                value = GetValue(item, columnName, "", true, true, false, null);
                                if (!String.IsNullOrEmpty(value))
                                {
                                    List<string> values = new List<string>();
                                    List<string> fields = columnName.Split(new string[] { "_" }, StringSplitOptions.None).ToList();
                                    long fieldID;
                                    // The field ID comes from the whole name or from its second
                                    // underscore part, so "CF_12" yields 12, while
                                    // "ParentItem_CF_12" yields "CF" as its second part, fails to
                                    // parse, and its value is counted whole.
                                    if (long.TryParse(columnName, out fieldID) || (fields.Count > 1 && long.TryParse(fields[1], out fieldID)))
                                    {
                                        Field field = TemplatesFields.FieldsDic[fieldID];
                                        if (field.DataType == (int)DataType.MultiSelect)
                                        {
                                            // Multi-select values are stored joined by ", ", so
                                            // each option is tallied on its own; for example, "A,
                                            // B" counts A once and B once.
                                            values = value.Split(new string[] { ", " }, StringSplitOptions.None).ToList();
                                        }
                                        else
                                        {
                                            values.Add(value);
                                        }
                                    }
                                    else
                                    {
                                        values.Add(value);
                                    }
                                    
                                    foreach (var val in values)
                                    {
                                        if (!countItemValues.ContainsKey(val))
                                        {
                                            countItemValues.Add(val, 0);
                                        }
                                        countItemValues[val]++;
                                    }
                                    
                                }
                                break;
                        }
                    }

                    value = "";
                    if (fp.AggregateType == AggregateTypeEnum.COUNTITEM)
                    {
                        // COUNTITEM produces one "count : value" line per distinct value in the
                        // dictionary's enumeration order; for example, two items with A and one
                        // with B give "2 : A" and "1 : B".
                        value = string.Join("\r\n", countItemValues.Select(s => s.Value + " : " + s.Key));
                    }
                    else
                    {
                        // Numeric aggregates are rounded to two decimals, so 3.14159 becomes
                        // "3.14"; the text uses the current culture's number format.
                        value = Math.Round(aggregateValue, 2).ToString();
                    }
                    eai.Value = value;
                    // The list is created on first use, so a group with no active aggregate keeps
                    // a null Aggregates list.
                    if (excelItemsGroup.Aggregates == null)
                    {
                        excelItemsGroup.Aggregates = new List<ExcelAggregateItem>();
                    }
                    excelItemsGroup.Aggregates.Add(eai);
                }
            }
        }

        /// <summary>
        /// Returns a leaf's own Items list (the same list object, not a copy); for a group without
        /// items it gathers every descendant's items depth-first in key order. A group with neither
        /// yields an empty list.
        /// </summary>
        public List<Item> GetItemsFromGroup(ExcelItemsGroup groupedItems)
        {
            List<Item> itemsList = new List<Item>();
            if (groupedItems.Items != null)
            {
                itemsList = groupedItems.Items;
            }
            else if (groupedItems != null && groupedItems.SubGrouping != null && groupedItems.SubGrouping.Keys.Count > 0)
            {
                foreach (var key in groupedItems.SubGrouping.Keys)
                {
                    ExcelItemsGroup excelItemsGroup = groupedItems.SubGrouping[key];
                    itemsList.AddRange(GetItemsFromGroup(excelItemsGroup));
                }
            }
            return itemsList;
        }

        /// <summary>
        /// Sorts every second-level item list in place, so the tree must have exactly two levels
        /// beneath the root, as GroupItems builds. NoSort becomes ModifiedOn descending. The
        /// parameters hide the fields of the same names.
        /// </summary>
        public ExcelItemsGroup SortItems(ExcelItemsGroup groupedItems, string SortField, int SortOrder)
        {
            Log.ServerLog.Debug(String.Format("Entering SortItems, SortField: {0}, SortOrder: {1}", SortField, SortOrder));
            if (SortField == GroupingEnum.NoSort.ToString())
            {
                SortField = "ModifiedOn";
                SortOrder = -1;
            }
            foreach (var firstKey in groupedItems.SubGrouping.Keys)
            {
                foreach (var secondKey in groupedItems.SubGrouping[firstKey].SubGrouping.Keys)
                {
                    // List.Sort is not stable, so the DocID tie-break in SortItemsInner is what
                    // keeps equal keys in a fixed order between runs.
                    groupedItems.SubGrouping[firstKey].SubGrouping[secondKey].Items.Sort((item1, item2) => { return SortItemsInner(item1, item2, SortField, SortOrder); });
                }
            }
            Log.ServerLog.Debug("Exiting SortItems");
            return groupedItems;
        }

        /// <summary>
        /// Compares two items for one sort key, then falls back to an optional second key and
        /// finally to DocID ascending. Example: "DueDate,Subject:-1" sorts by due date in
        /// sortOrder, then by subject descending, then by DocID.
        /// </summary>
        public int SortItemsInner(Item item1, Item item2, string sortField, int sortOrder)
        {
            string secondSortField = string.Empty;
            int secondSortOrder = -1;

            string[] splittedSort = sortField.Split(',');
            string[] splitted;
            if (splittedSort.Length == 2)
            {
                sortField = splittedSort[0];
                // The part after the comma must have the form "name:order" with an integer order;
                // otherwise this parse throws.
                splitted = splittedSort[1].Split(':');
                secondSortField = splitted[0];
                secondSortOrder = int.Parse(splitted[1]);
            }
            // Dates are fetched in the JSON date format instead of the user's display format, so
            // both sides are compared in one fixed form.
            string IsOneValidString_1 = GetValue(item1, sortField, string.Empty, false, false, true);
            string IsOneValidString_2 = GetValue(item2, sortField, string.Empty, false, false, true);

            long long_value1;
            long long_value2;
            // Both values parse as long and the field is not a text column: compare numerically,
            // so "9" sorts before "10".
            if (long.TryParse(IsOneValidString_1, out long_value1) && long.TryParse(IsOneValidString_2, out long_value2) && !(stringFields.Contains(sortField)))
            {
                if (long_value1 > long_value2)
                    return sortOrder;
                else if (long_value1 < long_value2)
                    return -1 * sortOrder;
                else
                {
                    // If there is second sort, do it
                    if (!String.IsNullOrEmpty(secondSortField))
                    {
                        return SortItemsInner(item1, item2, secondSortField, secondSortOrder);
                    }
                    // if first sort is not DocID, sort also by DocID
                    else if (sortField != "DocID")
                    {
                        return SortItemsInner(item1, item2, "DocID", 1);
                    }
                    else
                    {
                        return 0;
                    }
                }
            }

            float float_value1;
            float float_value2;
            // Both values parse as float: for example, "2.5" is compared with "10" by number, not
            // by text.
            if (float.TryParse(IsOneValidString_1, out float_value1) && float.TryParse(IsOneValidString_2, out float_value2) && !(stringFields.Contains(sortField)))
            {
                if (float_value1 > float_value2)
                    return sortOrder;
                else if (float_value1 < float_value2)
                    return -1 * sortOrder;
                else
                {
                    // If there is second sort, do it
                    if (!String.IsNullOrEmpty(secondSortField))
                    {
                        return SortItemsInner(item1, item2, secondSortField, secondSortOrder);
                    }
                    // if first sort is not DocID, sort also by DocID
                    else if (sortField != "DocID")
                    {
                        return SortItemsInner(item1, item2, "DocID", 1);
                    }
                    else
                    {
                        return 0;
                    }
                }
            }

            // Remaining values use culture-aware String.CompareTo; an empty value sorts before any
            // non-empty text in ascending order.
            var res = IsOneValidString_1.CompareTo(IsOneValidString_2) * sortOrder;
            if (res != 0)
            {
                return res;
            }
            // If there is second sort, do it
            if (!String.IsNullOrEmpty(secondSortField))
            {
                return SortItemsInner(item1, item2, secondSortField, secondSortOrder);
            }
            // if first sort is not DocID, sort also by DocID
            else if (sortField != "DocID")
            {
                return SortItemsInner(item1, item2, "DocID", 1);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Expands each item into one copy per value of the grouping field, so an item with several
        /// values can land in several groups. Values come from per-principal responses for response
        /// fields, or from a comma-split of the formatted value for TO, From, CC, multi-participant
        /// and multi-select fields. Other items are kept as they are.
        /// </summary>
        public List<Item> CopyItems(List<Item> items, long templateID, GroupingItem grouping)
        {
            List<Item> copiedItems = new List<Item>();
            foreach (Item item in items)
            {
                // The formatted grouping value is read once per item and used only by the
                // comma-split branch below.
                string formatedField = GetValue(item, grouping.Grouping, Strings.None, false, false, true);
                formatedField = FixValue(formatedField, grouping.Grouping, item.Template.ID);

                bool isCopied = false;

                string columnName = grouping.Grouping;
                List<string> fields = columnName.Split(new string[] { "_" }, StringSplitOptions.None).ToList();
                long fieldID = 0;
                string fieldIDString = columnName;

                // Gathers per-principal response values as field ID to principal ID to value; only
                // the first value per principal is kept.
                var responseFieldDic = new Dictionary<string, Dictionary<string, string>>();
                List<FieldValue> cfl = item.FieldsValues.Where(x => x.PrincipalID > 0).ToList();
                foreach (FieldValue fv in cfl)
                {
                    if (!responseFieldDic.ContainsKey(fv.FieldID.ToString()))
                    {
                        responseFieldDic.Add(fv.FieldID.ToString(), new Dictionary<string, string>());
                    }
                    if (!responseFieldDic[fv.FieldID.ToString()].ContainsKey(fv.PrincipalID.ToString()))
                    {
                        responseFieldDic[fv.FieldID.ToString()].Add(fv.PrincipalID.ToString(), fv.Value);
                    }
                }

                // A parent grouping reads the parent's response table, and its field ID comes from
                // the last underscore part, so "ParentItem_CF_42" gives "42".
                if (columnName.StartsWith("ParentItem_"))
                {
                    fieldIDString = columnName.Split('_').Last();
                    if (item.ParentItems != null && item.ParentItems.Count > 0 &&
                        item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
                    {
                        responseFieldDic = item.ParentItems[0].ResponseFields;
                    }
                    else
                    {
                        responseFieldDic = new Dictionary<string, Dictionary<string, string>>();
                    }
                }

                // TO, From and CC leave fieldID at 0; "CF_42" fails as a whole but parses through
                // its second part. Other built-in names skip the expansion.
                if (columnName == "TO" ||
                    columnName == "From" ||
                    columnName == "CC" ||
                        (long.TryParse(fieldIDString, out fieldID) || (fields.Count > 1 && long.TryParse(fields[1], out fieldID)))
                        )
                {
                    FullTemplate temp = SelraNia.Server.Data.Dashboard.TemplateModal.Modal.GetCachedTemplate(DelegateID, templateID, false);
                    Field field1 = TemplatesFields.FieldsDic.ContainsKey(fieldID) ? TemplatesFields.FieldsDic[fieldID] : null;
                    // The template given by templateID decides whether the field is a response
                    // field; only then are per-principal values used.
                    if (temp != null && temp.FieldRelations.Where(f => f.FieldID == fieldID && f.Usage == (int)RelationEnum.Response).FirstOrDefault() != null)
                    {
                        if (responseFieldDic.ContainsKey(fieldID.ToString()))
                        {
                            foreach (var response in responseFieldDic[fieldID.ToString()])
                            {
                                // Multi-valued responses are split on ", ", so a principal's
                                // answer "A, B" yields two copies, one holding A and one holding
                                // B.
                                if ((field1.DataType == (int)DataType.Participant && field1.Extra == "1") ||
                                    (field1.DataType == (int)DataType.MultiSelect))
                                {
                                    var list = response.Value.Trim().Split(new string[] { ", " }, StringSplitOptions.None).ToList();
                                    foreach (var user in list)
                                    {
                                        Item newItem = item.Copy(false, true);
                                        // Each copy gets its single value written back through
                                        // SetValue, so GroupItems reads that value as the copy's
                                        // group key.
                                        SetValue(newItem, grouping.Grouping, user.Trim());

                                        copiedItems.Add(newItem);
                                        isCopied = true;
                                    }
                                }
                                else
                                {
                                    Item newItem = item.Copy(false, true);
                                    SetValue(newItem, grouping.Grouping, response.Value.Trim());

                                    copiedItems.Add(newItem);
                                    isCopied = true;
                                }
                            }
                        }
                    }
                    else if (fieldID == 0 ||
                        (field1.DataType == (int)DataType.Participant && field1.Extra == "1") ||
                        (field1.DataType == (int)DataType.MultiSelect))
                    {
                        if (fieldID == 0 ||
                            (field1.DataType == (int)DataType.Participant && field1.Extra == "1") ||
                            (field1.DataType == (int)DataType.MultiSelect))
                        {
                            var list = formatedField.Split(new string[] { "," }, StringSplitOptions.None).ToList();
                            foreach (var user in list)
                            {
                                Item newItem = item.Copy(false, true);
                                SetValue(newItem, grouping.Grouping, user.Trim());

                                copiedItems.Add(newItem);
                                isCopied = true;
                            }
                        }
                    }
                }

                // An item that was not expanded is kept in the result as the original object.
                if (!isCopied)
                {
                    Item newItem = item.Copy(false, false);
                    copiedItems.Add(item);
                }
            }
            return copiedItems;
        }

        /// <summary>
        /// Builds the list GroupItems keys on: each item is expanded by the first grouping and then
        /// by the second, each time only when that level has DuplicateItems set. Example: TO "A,B"
        /// then CC "C,D", both duplicating, gives four entries. GroupItems calls this only when the
        /// first grouping is active.
        /// </summary>
        public List<Item> DuplicateItemsToGrouping(List<Item> items, long templateID)
        {
            List<Item> newItems = new List<Item>();
            foreach (var item in items)
            {
                List<Item> newItemsInner = new List<Item>();
                if (GroupingField != null && GroupingField.Count > 0 && GroupingField[0].Grouping != GroupingEnum.NoGrouping.ToString() && GroupingField[0].Grouping != ("ParentItem_" + GroupingEnum.NoGrouping.ToString()))
                {
                    newItemsInner.Add(item);
                    if (GroupingField[0].DuplicateItems)
                    {
                        newItemsInner = CopyItems(newItemsInner, templateID, GroupingField[0]);
                    }
                }
                if (GroupingField.Count > 1 && GroupingField[1].Grouping != GroupingEnum.NoGrouping.ToString() && GroupingField[1].Grouping != ("ParentItem_" + GroupingEnum.NoGrouping.ToString()) && GroupingField[1].DuplicateItems)
                {
                    newItemsInner = CopyItems(newItemsInner, templateID, GroupingField[1]);
                }
                newItems.AddRange(newItemsInner);
            }
            return newItems;
        }

        /// <summary>
        /// Builds root, then first-level groups keyed by the first grouping value, then
        /// second-level groups keyed by the second value or by NoGrouping. sortedKeys returns the
        /// first-level keys with Strings.None last. Without grouping, a single NoGrouping chain
        /// wraps the original list.
        /// </summary>
        public ExcelItemsGroup GroupItems(List<Item> items, out List<string> sortedKeys, long templateID)
        {
            Log.ServerLog.Debug(String.Format("Entering GroupItems, GroupingField: {0}", GroupingField));
            ExcelItemsGroup groupedItems = new ExcelItemsGroup() { SubGrouping = new Dictionary<string, ExcelItemsGroup>() };
            sortedKeys = new List<string>();

            if (GroupingField == null || GroupingField.Count == 0 || GroupingField[0].Grouping == GroupingEnum.NoGrouping.ToString() || GroupingField[0].Grouping == ("ParentItem_" + GroupingEnum.NoGrouping.ToString()))
            {

                groupedItems.HasGrouping = false;
                var excelGroupItems = new ExcelItemsGroup()
                {
                    HasGrouping = false,
                    SubGrouping = new Dictionary<string, ExcelItemsGroup>()
                };
                excelGroupItems.SubGrouping.Add(GroupingEnum.NoGrouping.ToString(),
                new ExcelItemsGroup()
                {
                    HasGrouping = false,
                    Items = items
                });

                groupedItems.HasGrouping = false;

                groupedItems.SubGrouping.Add(GroupingEnum.NoGrouping.ToString(), excelGroupItems);
                sortedKeys.Add(GroupingEnum.NoGrouping.ToString());
                Log.ServerLog.Debug(String.Format("Exiting GroupItems, GroupedKeys: {0}", String.Join(",", sortedKeys)));
                return groupedItems;
            }

            groupedItems.HasGrouping = true;


            Dictionary<long, int> docIdDic = new Dictionary<long, int>();
            Dictionary<long, int> parentItemsDic = new Dictionary<long, int>();
            List<Item> itemsToAdd = new List<Item>();
            // For a parent grouping every DocID must be unique in items, since docIdDic.Add throws
            // on a repeat. parentItemsDic records every parent DocID seen, with the index of the
            // first child that names it.
            if (GroupingField[0].Grouping.StartsWith("ParentItem_"))
            {
                for (int i = 0; i < items.Count; i++)
                {
                    docIdDic.Add(items[i].DocID, i);
                }
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].ParentItems != null && items[i].ParentItems.Count > 0)
                    {
                        for (int j = 0; j < items[i].ParentItems.Count; j++)
                        {
                            var parentItem = items[i].ParentItems[j];
                            long parentItemDocID = parentItem.DocID;
                            if (!parentItemsDic.ContainsKey(parentItemDocID))
                            {
                                parentItemsDic.Add(parentItemDocID, i);
                            }

                            if (docIdDic.ContainsKey(parentItemDocID))
                            {
                                // A parent that is itself in the list stores its own value for the
                                // field, so GetValue later puts it in the same group as its
                                // children.
                                string formatedField = GetValue(items[docIdDic[parentItemDocID]], GroupingField[0].Grouping.Substring("ParentItem_".Length), Strings.None, false, false, true);
                                items[docIdDic[parentItemDocID]].SetProperty(ItemPropertiesEnum.MultiParentGroupingField, formatedField);
                            }

                            // An item with several parents gets one extra copy per extra parent,
                            // each holding only that parent, so it is grouped under each parent's
                            // value.
                            if (j > 0)
                            {
                                Item newItem = items[i].Copy(false, false);
                                newItem.ParentItems = new List<ParentItem>() { items[i].ParentItems[j] };
                                itemsToAdd.Add(newItem);
                            }
                        }
                    }
                }
                // The extra copies are appended to the caller's list, so the input list grows.
                items.AddRange(itemsToAdd);
            }

            var newItems = DuplicateItemsToGrouping(items, templateID);

            // Maps DocID to the first item with that ID. Groups receive these items, not the
            // duplicated copies, so an item expanded for several values sits in each group as one
            // shared object with its original values, and a copy made for a second parent is
            // placed as the original item.
            var itemsDic = new Dictionary<long, Item>();
            foreach (var item in items)
            {
                if (!itemsDic.ContainsKey(item.DocID))
                {
                    itemsDic.Add(item.DocID, item);
                }
            }

            string value;
            string value1;
            foreach (var item in newItems)
            {
                // The first-level key uses JSON dates and the parent map, then FixValue drops the
                // time part of dates so items group by day.
                value = GetValue(item, GroupingField[0].Grouping, Strings.None, false, false, true, parentItemsDic);
                value = FixValue(value, GroupingField[0].Grouping, item.Template.ID);
                if (!groupedItems.SubGrouping.ContainsKey(value))
                {
                    ExcelItemsGroup excelItemsGroup = new ExcelItemsGroup()
                    {
                        HasGrouping = true,
                        SubGrouping = new Dictionary<string, ExcelItemsGroup>()
                    };
                    groupedItems.SubGrouping.Add(value, excelItemsGroup);
                    sortedKeys.Add(value);
                }
                // With one grouping level, items go into a NoGrouping leaf marked HasGrouping
                // false, which CalcAggregatesInner does not recurse into.
                if (GroupingField.Count == 1 || GroupingField[1].Grouping == GroupingEnum.NoGrouping.ToString() || GroupingField[1].Grouping == ("ParentItem_" + GroupingEnum.NoGrouping.ToString()))
                {
                    if (!groupedItems.SubGrouping[value].SubGrouping.ContainsKey(GroupingEnum.NoGrouping.ToString()))
                    {
                        groupedItems.SubGrouping[value].SubGrouping.Add(GroupingEnum.NoGrouping.ToString(), new ExcelItemsGroup()
                        {
                            HasGrouping = false,
                            Items = new List<Item>()
                        });
                    }
                    groupedItems.SubGrouping[value].SubGrouping[GroupingEnum.NoGrouping.ToString()].Items.Add(itemsDic[item.DocID]);
                }
                else
                {

                    value1 = GetValue(item, GroupingField[1].Grouping, Strings.None, false, false, true, parentItemsDic);
                    value1 = FixValue(value1, GroupingField[1].Grouping, item.Template.ID);
                    if (!groupedItems.SubGrouping[value].SubGrouping.ContainsKey(value1))
                    {
                        // Second-level leaves are marked HasGrouping true, so each gets its own
                        // aggregates.
                        groupedItems.SubGrouping[value].SubGrouping.Add(value1, new ExcelItemsGroup()
                        {
                            HasGrouping = true,
                            Items = new List<Item>()
                        });
                    }
                    groupedItems.SubGrouping[value].SubGrouping[value1].Items.Add(itemsDic[item.DocID]);
                }
            }

            // Only first-level keys are sorted: for example, ["b", None, "a"] becomes ["a", "b",
            // None]. Second-level groups keep their dictionary order.
            sortedKeys.Sort((key1, key2) => { return key1 == Strings.None ? 1 : key2 == Strings.None ? -1 : key1.CompareTo(key2); });
            Log.ServerLog.Debug(String.Format("Exiting GroupItems, GroupedKeys: {0}", String.Join(",", sortedKeys)));
            return groupedItems;
        }


        /// <summary>
        /// Normalizes a grouping value so dates group by day. A date-like key is a known built-in
        /// date name, optionally prefixed by "ParentItem_", or a custom field of Date type. Empty
        /// and Strings.None values pass through unchanged.
        /// </summary>
        public string FixValue(string value, string field, long templateID)
        {
            var dateLikeFields = new List<string> { "CreatedOn", "StartDate", "OriginalDueDate", "DueDate", "EndDate", "StatusDate", "PublishedDate", "ScheduledTo", "ModifiedOn" };

            bool useDateTime = DashboardModal.Modal.UseDateTime(templateID, TemplatesFields);
            if (!String.IsNullOrEmpty(value) && value != Strings.None)
            {
                bool isDate = dateLikeFields.Contains(field) || (field.StartsWith("ParentItem_") && (dateLikeFields.Contains(field.Substring("ParentItem_".Length))));

                long dateFieldID;
                // Splitting on "F_" takes the ID from "CF_42" as "42", and from "ParentItem_CF_42"
                // as well, since the first part becomes "ParentItem_C".
                List<string> idsFields = field.Split(new string[] { "F_" }, StringSplitOptions.None).ToList();
                if (long.TryParse(field, out dateFieldID) || (idsFields.Count > 1 && long.TryParse(idsFields[1], out dateFieldID)))
                {
                    Field dateField = TemplatesFields.FieldsDic[dateFieldID];
                    if (dateField != null)
                    {
                        if (dateField.DataType == (int)DataType.Date)
                        {
                            isDate = true;
                        }
                    }
                }

                if (isDate)
                {
                    // Keeps the text before the first "T" or space, so "yyyy-MM-ddTHH:mm:ss"
                    // becomes "yyyy-MM-ddT00:00:00".
                    value = value.Split(new string[] { "T", " " }, StringSplitOptions.None)[0] + "T00:00:00";

                }
            }
            return value;
        }

        /// <summary>
        /// Writes one grouping value into an item copy. A parent key sets the matching entry of the
        /// first parent's fields. A custom ID updates the first value stored for that field, and
        /// nothing happens when there is none. TO, From and CC are rebuilt from names separated by
        /// ", ". Other built-in names are ignored.
        /// </summary>
        public void SetValue(Item item, string field, string setValue)
        {
            long fieldID;
            if (field.StartsWith("ParentItem_"))
            {
                string columnName = field.Substring("ParentItem_".Length);
                List<string> idsFields = columnName.Split(new string[] { "_" }, StringSplitOptions.None).ToList();
                // Parent fields are keyed by bare ID, so "CF_42" becomes "42" before matching.
                if (long.TryParse(columnName, out fieldID) || (idsFields.Count > 1 && long.TryParse(idsFields[1], out fieldID)))
                {
                    columnName = fieldID.ToString();
                }

                if (item.ParentItems != null && item.ParentItems.Count > 0 &&
                    item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
                {
                    foreach (string key in item.ParentItems[0].Fields.Keys.ToList())
                    {
                        if (key == columnName)
                        {
                            item.ParentItems[0].Fields[key].Value = setValue;
                        }
                    }
                }
            }
            else
            {
                List<string> idsFields = field.Split(new string[] { "_" }, StringSplitOptions.None).ToList();
                if (long.TryParse(field, out fieldID) || (idsFields.Count > 1 && long.TryParse(idsFields[1], out fieldID)))
                {
                    Field field1 = TemplatesFields.FieldsDic[fieldID];

                    FieldValue fieldValue = item.FieldsValues.Find(fv => fv.FieldID == fieldID);
                    if (fieldValue != null)
                    {
                        fieldValue.Value = setValue;
                        return;
                    }
                }
                else
                {
                    List<IDNameItem> participants = new List<IDNameItem>();

                    // New participants carry ID -1 and only a name; From keeps the first name, TO
                    // gives each entry the NotifyConfirm status, and CC takes the whole list.
                    List<string> names = setValue.Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    foreach (var name in names)
                    {
                        participants.Add(new IDNameItem(-1, name));
                    }
                    if (field == "From")
                    {
                        item.From = participants.FirstOrDefault();
                    }
                    else if (field == "TO")
                    {
                        item.TO = participants.Select(x => new IDNameItemWithStatus { ID = x.ID, Name = x.Name, Status = (int)ParticipantStatusEnum.NotifyConfirm }).ToList();
                    }
                    else if (field == "CC")
                    {
                        item.CC = participants;
                    }
                }
            }
        }

        /// <summary>
        /// Returns one field of an item as text for grouping, sorting, aggregation or display.
        /// noneValue replaces any empty result. toCountValue keeps select fields as stored text.
        /// isAggregate turns select fields into the sum of their option keys. isJSONDate formats
        /// built-in dates in the JSON date format. parentItemsDic switches parent-grouping lookups
        /// to stored values.
        /// </summary>
        public string GetValue(Item item, string field, string noneValue, bool toCountValue = false, bool isAggregate = false, bool isJSONDate = false, Dictionary<long, int> parentItemsDic = null)
        {
            // The item's template decides whether built-in dates show time; this applies only
            // where the date formatter is chosen through GetDateOrDateTimeFormat.
            bool useDateTime = DashboardModal.Modal.UseDateTime(item.Template.ID, TemplatesFields);
            long fieldID = 0;

            string value;
            string aggregateValue = null;
            bool isAggregateString = false;
            long aggregateTemplateID = 0;

            if (field == "SubParentGrouping")
            {
                // Builds the SubParentGrouping key: a child of parent 123 gets "123 - 1", and an
                // item that is itself a parent gets "123 - ", so the parent and its children sort
                // next to each other. ParentItems must not be null here.
                value = (item.ParentItems.Count > 0 ? item.ParentItems[0].DocID.ToString() : "") + " - 1";

                if (parentItemsDic != null && parentItemsDic.ContainsKey(item.DocID))
                {
                    value = item.DocID.ToString() + " - ";
                }
            }
            else if (field.StartsWith("ParentItem_"))
            {
                string parentField = field.Substring("ParentItem_".Length);

                List<string> idsFields = parentField.Split(new string[] { "_" }, StringSplitOptions.None).ToList();
                // The parent's fields are keyed by bare ID, so "CF_42" is reduced to "42", and
                // fieldID keeps 42 for the type checks below.
                if (long.TryParse(parentField, out fieldID) || (idsFields.Count > 1 && long.TryParse(idsFields[1], out fieldID)))
                {
                    parentField = fieldID.ToString();
                }

                value = noneValue;
                if (parentItemsDic != null && parentItemsDic.ContainsKey(item.DocID))
                {
                    // A listed parent item uses the value GroupItems stored on it, not its own
                    // parent's value.
                    value = item.GetProperty(ItemPropertiesEnum.MultiParentGroupingField, noneValue);
                }
                else if (item.ParentItems != null && item.ParentItems.Count > 0 &&
                    item.ParentItems[0] != null && item.ParentItems[0].Fields != null)
                {
                    // The parent's template is stored under TemplateName, so a TemplateID request
                    // reads that entry.
                    if (parentField == "TemplateID")
                    {
                        parentField = "TemplateName";
                    }

                    List<KeyValuePair<string, ParentFieldValue>> temp = item.ParentItems[0].Fields.Where(parentValue => parentValue.Key == parentField).ToList();
                    if (temp.Count > 0)
                    {
                        if (temp[0].Value != null)
                        {
                            value = GetValueparentItem(temp[0].Value, parentField);
                            if (fieldID > 0 && TemplatesFields.FieldsDic.ContainsKey(fieldID))
                            {
                                var field1 = TemplatesFields.FieldsDic[fieldID];
                                if (!toCountValue && fieldID > 0)
                                {
                                    // For select fields on the parent, the option key and the
                                    // parent's template are kept, so the aggregate block can sum
                                    // option keys.
                                    if (field1.DataType == (int)DataType.SingleSelect || field1.DataType == (int)DataType.MultiSelect)
                                    {
                                        aggregateValue = temp[0].Value.Key;
                                        isAggregateString = true;
                                        aggregateTemplateID = item.ParentItems[0].Template.ID;
                                    }
                                }
                                if (fieldID > 0 && field1.DataType == (int)DataType.RichText)
                                {
                                    value = FixHtml(value);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                List<string> fields = field.Split(new string[] { "_" }, StringSplitOptions.None).ToList();
                if (long.TryParse(field, out fieldID) || (fields.Count > 1 && long.TryParse(fields[1], out fieldID)))
                {
                    value = noneValue;

                    // A custom field must exist in FieldsDic, even when the item holds no value
                    // for it.
                    var field1 = TemplatesFields.FieldsDic[fieldID];

                    List<FieldValue> temp = item.FieldsValues.Where(customFieldValue => customFieldValue.FieldID == fieldID).ToList();
                    if (temp.Count > 0 && !String.IsNullOrEmpty(temp[0].Value))
                    {
                        value = temp[0].Value;
                        if (field1.DataType == (int)DataType.Date)
                        {
                            // A date value is cut to its first ten characters and given a zero
                            // time, so stored dates must be at least "yyyy-MM-dd" long.
                            value = value.Substring(0, "yyyy-MM-dd".Length) + "T00:00:00";
                        }
                        else if (field1.DataType == (int)DataType.Participant)
                        {
                            // Participant names are stored joined by ", " and are returned joined
                            // by "," alone, the form CopyItems splits on.
                            value = string.Join(",", value.Split(new string[] { ", " }, StringSplitOptions.None));
                        }
                        if (!toCountValue)
                        {
                            if (field1.DataType == (int)DataType.SingleSelect || field1.DataType == (int)DataType.MultiSelect)
                            {
                                // An aggregate over a select field must not use the stored text,
                                // so it is cleared here and replaced by the option-key sum further
                                // down.
                                if (isAggregate)
                                {
                                    value = string.Empty;
                                }
                                var lookup = temp[0];
                                if (lookup != null)
                                {
                                    aggregateValue = lookup.Key;
                                    aggregateTemplateID = item.Template.ID;
                                    isAggregateString = true;
                                }
                            }
                        }
                        if (field1.DataType == (int)DataType.RichText)
                        {
                            value = FixHtml(value);
                        }
                    }
                }
                else
                {
                    value = noneValue;
                    switch (field)
                    {
                        case "DocID": value = item.DocID.ToString(); break;
                        case "Subject": value = item.Subject; break;
                        case "From":
                            {
                                if (item.From == null)
                                    break;
                                value = item.From.Name;
                                // Shows the creator in parentheses when the item was created by a
                                // different delegate, for example "A (by B)", using the localized
                                // "by" word.
                                if (value != "" && item.CreatedByDelegate != null && item.From.ID != item.CreatedByDelegate.ID)
                                {
                                    value += " (" + Strings.By + " " + item.CreatedByDelegate.Name + ")";
                                }
                            }
                            break;
                        case "TO":
                            if (item.TO == null)
                                break;
                            value = string.Join(",", item.TO.Select(x => x.Name));
                            break;
                        case "CC":
                            if (item.CC == null)
                                break;
                            value = string.Join(",", item.CC.Select(x => x.Name));
                            break;
                        case "Priority": value = item.Priority.ToString(); break;
                        case "DocType": value = item.DocType.ToString(); break;
                        case "TemplateID":
                            // Items without a template (ID 0) are named Meeting or Task by their
                            // DocType.
                            value = item.Template.ID > 0 ? item.Template.Name : item.DocType == (int)DocTypeEnum.Plan ? Strings.Meeting : Strings.Task;
                            break;
                        case "TemplateName":
                            string templataNAme = item.Template.ID > 0 ? item.Template.Name : item.DocType == (int)DocTypeEnum.Plan ? Strings.Meeting : Strings.Task;
                            // Straight double quotes become typographic ones, the same replacement
                            // FixHtml and GetTemplatesList apply.
                            value = templataNAme.Replace("\"", "”");
                            break;
                        case "ItemStatus": value = item.ItemStatus.ToString(); break;
                        case "Status": value = item.Status.ToString(); break;
                        case "Description": value = FixHtml(item.Description) ?? ""; break;
                        case "CreatedBy":
                            if (item.CreatedBy == null)
                                break;
                            value = item.CreatedBy.Name;
                            break;
                        case "CreatedByDelegate":
                            if (item.CreatedByDelegate == null)
                                break;
                            value = item.CreatedByDelegate.Name;
                            break;
                        case "Attachments":
                        case "AttachCount":
                            // A count of zero and a missing list both give noneValue, so items
                            // without attachments group and count as empty.
                            value = item.Attachments != null ? item.Attachments.Count > 0 ? item.Attachments.Count.ToString() : noneValue : noneValue;
                            break;
                        // CreatedOn through DueDate honor the template's time setting, EndDate
                        // shows StatusDate only for archived or ended items, and StatusDate
                        // through ModifiedOn always show date only.
                        case "CreatedOn": value = item.CreatedOn != null ? isJSONDate ? item.CreatedOn.Value.ToString(SelraNia.Server.Common.Helpers.Config.JSONDate) : GetDateOrDateTimeFormat((DateTime)item.CreatedOn, useDateTime) : noneValue; break;
                        case "StartDate": value = item.StartDate != null ? isJSONDate ? item.StartDate.Value.ToString(SelraNia.Server.Common.Helpers.Config.JSONDate) : GetDateOrDateTimeFormat((DateTime)item.StartDate, useDateTime) : noneValue; break;
                        case "OriginalDueDate": value = item.OriginalDueDate != null ? isJSONDate ? item.OriginalDueDate.Value.ToString(SelraNia.Server.Common.Helpers.Config.JSONDate) : GetDateOrDateTimeFormat((DateTime)item.OriginalDueDate, useDateTime) : noneValue; break;
                        case "DueDate": value = item.DueDate != null ? isJSONDate ? item.DueDate.Value.ToString(SelraNia.Server.Common.Helpers.Config.JSONDate) : GetDateOrDateTimeFormat((DateTime)item.DueDate, useDateTime) : noneValue; break;
                        case "EndDate": value = item.StatusDate != null && (item.Status == (int)StatusEnum.Archieved || item.Status == (int)StatusEnum.Ended) ? isJSONDate ? item.StatusDate.Value.ToString(SelraNia.Server.Common.Helpers.Config.JSONDate) : GetDateOrDateTimeFormat((DateTime)item.StatusDate, useDateTime) : noneValue; break;
                        case "StatusDate": value = item.StatusDate != null ? isJSONDate ? item.StatusDate.Value.ToString(SelraNia.Server.Common.Helpers.Config.JSONDate) : GetDateFormat((DateTime)item.StatusDate) : noneValue; break;
                        case "PublishedDate": value = item.PublishedDate != null ? isJSONDate ? item.PublishedDate.Value.ToString(SelraNia.Server.Common.Helpers.Config.JSONDate) : GetDateFormat((DateTime)item.PublishedDate) : noneValue; break;
                        case "ScheduledTo": value = item.ScheduledTo != null ? isJSONDate ? item.ScheduledTo.Value.ToString(SelraNia.Server.Common.Helpers.Config.JSONDate) : GetDateFormat((DateTime)item.ScheduledTo) : noneValue; break;
                        case "ModifiedOn": value = item.ModifiedOn != null ? isJSONDate ? item.ModifiedOn.Value.ToString(SelraNia.Server.Common.Helpers.Config.JSONDate) : GetDateFormat((DateTime)item.ModifiedOn) : noneValue; break;
                        case "AppearsIn":
                            value = item.AppearsIn;
                            break;
                        case "FolderName":
                            value = "";
                            // Folders are loaded on first use; an item whose folder is not among
                            // the delegate's own folders gives an empty value, and item.Folder
                            // must not be null.
                            if (foldersDic == null)
                                GetFolders();
                            if (!foldersDic.ContainsKey(item.Folder.ID))
                                break;
                            value = foldersDic[item.Folder.ID].Name;
                            break;
                        case "ParentFolderName":
                            value = "";
                            if (foldersDic == null)
                                GetFolders();
                            if (!foldersDic.ContainsKey(item.Folder.ID))
                                break;
                            {
                                // The parent folder is looked up through the item's folder; a
                                // missing parent also gives an empty value.
                                var folder = foldersDic[item.Folder.ID];
                                if (!foldersDic.ContainsKey(folder.ParentFolderID))
                                    break;
                                value = foldersDic[folder.ParentFolderID].Name;
                                break;
                            }
                        case "Comments":
                            value = string.Empty;
                            if (item.Activities == null)
                                break;

                            List<Activity> comments = item.Activities.Where(a => a.ActivityType == ActivityTypeEnum.Comment).ToList<Activity>();
                            foreach (Activity activityComment in comments)
                            {
                                string createDateTime = activityComment.CreatedOn != null ? GetDateOrDateTimeFormat((DateTime)activityComment.CreatedOn, useDateTime) : noneValue;
                                string displayDesc = FixHtml(activityComment.SysText);

                                // Each comment becomes one line, "date user text", with HTML
                                // stripped; the text therefore ends with a newline.
                                value += createDateTime + " " + activityComment.SysUser + " " + displayDesc + "\n";
                            }
                            break;
                        case "Activities":
                            value = string.Empty;
                            if (item.Activities == null)
                                break;

                            // Everything that is not a plain comment is listed here, in the same
                            // line format as the comments.
                            List<Activity> otherActivities = item.Activities.Where(a => a.ActivityType != ActivityTypeEnum.Comment).ToList<Activity>();
                            foreach (Activity activity in otherActivities)
                            {
                                string createDateTime = activity.CreatedOn != null ? GetDateOrDateTimeFormat((DateTime)activity.CreatedOn, useDateTime) : noneValue;
                                string displayDesc = FixHtml(activity.SysText);

                                value += createDateTime + " " + activity.SysUser + " " + displayDesc + "\n";
                            }
                            break;
                        case "SubItems":
                            var subItemsProp = item.GetProperty(ItemPropertiesEnum.MultiSubItems, "");
                            if (!String.IsNullOrWhiteSpace(subItemsProp))
                            {
                                // The MultiSubItems property holds entries separated by "||", so
                                // "a||b||c" gives "3"; without it, the SubItems list count is
                                // used.
                                value = subItemsProp.Split(new string[] { "||" }, StringSplitOptions.None).Length.ToString();
                            }
                            else if (item.SubItems != null && item.SubItems.Count > 0)
                            {
                                value = item.SubItems.Count.ToString();
                            }
                            else
                            {
                                value = noneValue;
                            }
                            break;
                    }
                }
            }
            if (isAggregate && isAggregateString && aggregateTemplateID > 0 && aggregateValue != null)
            {
                // The template is loaded for the principal, not the delegate. The chosen option
                // IDs are parsed from the comma list, and the integer keys of those options are
                // added. Example: options 5 and 8 with keys "2" and "3" give "5". If the field is
                // missing from the template, the value stays as it was.
                FullTemplate temp = SelraNia.Server.Data.Dashboard.TemplateModal.Modal.GetTemplate(Principal.PrincipalID, aggregateTemplateID, false);
                Field field2 = temp.Fields.FirstOrDefault(f => f.FieldID == fieldID);
                if (field2 != null)
                {
                    List<long> optionIDS = new List<long>();
                    string[] optionIDStrings = aggregateValue.Split(',');
                    foreach (var optionIDString in optionIDStrings)
                    {
                        long optionID;
                        if (long.TryParse(optionIDString, out optionID))
                        {
                            optionIDS.Add(optionID);
                        }
                    }

                    int sum = 0;
                    int intValue;
                    foreach (LookupValue lookupValue in field2.LookupValues)
                    {
                        if (optionIDS.Contains(lookupValue.ID))
                        {
                            if (int.TryParse(lookupValue.Key, out intValue))
                            {
                                sum += intValue;
                            }
                        }
                    }

                    value = sum.ToString();
                }
            }

            if (String.IsNullOrEmpty(value))
            {
                value = noneValue;
            }

            return value;
        }

        /// <summary>
        /// Returns the parent's stored value, except that a FolderName of "ActionBox" or null
        /// becomes an empty string.
        /// </summary>
        private string GetValueparentItem(ParentFieldValue parentFieldValue, string parentField)
        {
            string value = "";
            if (parentField == "FolderName")
            {
                if (parentFieldValue.Value != null && parentFieldValue.Value != "ActionBox")
                {
                    value = parentFieldValue.Value;
                }
            }
            else
            {
                value = parentFieldValue.Value;
            }
            return value;
        }

        /// <summary>
        /// Turns a group key into the label shown for grouping level index. An empty key shows
        /// Strings.None, a level beyond the list gives "", custom fields are labeled by data type,
        /// and built-in keys get localized text.
        /// </summary>
        public string GetGroupingValue(string key, int index)
        {
            long fieldID;

            string value = "";
            if (GroupingField.Count > index)
            {
                string groupValue = GroupingField[index].Grouping;
                if (groupValue.StartsWith("ParentItem_"))
                    groupValue = groupValue.Substring("ParentItem_".Length);

                if (String.IsNullOrEmpty(key))
                {
                    value = Strings.None;
                }
                else
                {
                    List<string> fields = groupValue.Split(new string[] { "_" }, StringSplitOptions.None).ToList();
                    if (long.TryParse(groupValue, out fieldID) || (fields.Count > 1 && long.TryParse(fields[1], out fieldID)))
                    {
                        Field field = TemplatesFields.FieldsDic[fieldID];
                        if (field != null)
                        {
                            switch (field.DataType)
                            {
                                case (int)DataType.YesNo:
                                    // Yes/no keys are looked up as resources named "YesNo" plus
                                    // the key. A key of "name: value" pairs has each value
                                    // translated, so "A: 1, B: 0" becomes "A:" plus the YesNo1
                                    // text, then ", B:" plus the YesNo0 text.
                                    value = Strings.ResourceManager.GetString("YesNo" + key, Strings.Culture);
                                    if (key.IndexOf(":") > -1)
                                    {
                                        var values = key.Split(new string[] { ", " }, StringSplitOptions.None);
                                        List<string> keyValues = new List<string>();
                                        for (int i = 0; i < values.Length; i++)
                                        {
                                            var pair = values[i].Split(new string[] { ": " }, StringSplitOptions.None);
                                            pair[1] = Strings.ResourceManager.GetString("YesNo" + pair[1], Strings.Culture);
                                            keyValues.Add(pair[0] + ":" + pair[1]);
                                        }
                                        value = String.Join(", ", keyValues);
                                    }
                                    if (String.IsNullOrEmpty(value))
                                    {
                                        value = Strings.None;
                                    }
                                    break;
                                case (int)DataType.Date:
                                    // Date keys arrive in JSON form from GroupItems and are
                                    // reformatted for the user; an unparsable key shows
                                    // Strings.None.
                                    value = GetDateFormat(key);
                                    if (String.IsNullOrEmpty(value))
                                    {
                                        value = Strings.None;
                                    }
                                    break;
                                default:
                                    value = key;
                                    break;
                            }
                        }
                    }
                    else
                    {
                        if (groupValue == "FoldeName")
                        {
                            if (key == "ActionBox")
                            {
                                value = "";
                            }
                        }
                        else if (groupValue == "Priority")
                        {
                            // Priority keys map to resources named "Priority" plus the key, with
                            // Strings.None when no resource exists.
                            value = Strings.ResourceManager.GetString("Priority" + key, Strings.Culture);
                            if (String.IsNullOrEmpty(value))
                            {
                                value = Strings.None;
                            }
                        }
                        else if (groupValue == "DocType")
                        {
                            // DocType keys are compared with the numeric task and plan values; any
                            // other key is shown as it is.
                            if (key == ((int)DocTypeEnum.Task).ToString())
                            {
                                value = Strings.Task;
                            }
                            else if (key == ((int)DocTypeEnum.Plan).ToString())
                            {
                                value = Strings.Meeting;
                            }
                            else
                            {
                                value = key;
                            }
                            if (String.IsNullOrEmpty(value))
                            {
                                value = Strings.None;
                            }
                        }
                        else if (groupValue == "ItemStatus" || groupValue == "Status")
                        {
                            string keyString = key;
                            int iKey;
                            if (int.TryParse(key, out iKey))
                            {
                                // A numeric status is first turned into its enum name, since the
                                // status resources are keyed by name.
                                keyString = ((StatusEnum)iKey).ToString();
                            }
                            value = SelraNia.Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(keyString);
                            if (String.IsNullOrEmpty(value))
                            {
                                value = Strings.None;
                            }

                        }
                        else if (groupValue == "Description")
                        {
                            value = FixHtml(key) ?? "";
                        }
                        else if (groupValue == "CreatedOn" ||
                                 groupValue == "StartDate" ||
                                 groupValue == "OriginalDueDate" ||
                                 groupValue == "DueDate" ||
                                 groupValue == "StatusDate" ||
                                 groupValue == "EndDate" ||
                                 groupValue == "PublishedDate" ||
                                 groupValue == "ScheduledTo" ||
                                 groupValue == "ModifiedOn"
                                 )
                        {
                            // Built-in date keys are reformatted the same way; here an unparsable
                            // key gives an empty label instead of Strings.None.
                            value = GetDateFormat(key);
                        }
                        else if (groupValue == "AppearsIn")
                        {
                            // The key is a list of "name=status" entries separated by "|", and
                            // only the statuses are shown, so "a=Open|b=Closed" becomes "Open,
                            // Closed".
                            string[] keys = key.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                            string statuses = "";
                            string separator = "";
                            foreach (var k in keys)
                            {
                                string[] keyStatus = k.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                                if (keyStatus.Length == 2)
                                {
                                    statuses = statuses + separator + keyStatus[1];
                                    separator = ", ";
                                }
                                value = statuses;
                            }
                        }
                        else if (groupValue == "TemplateName")
                        {
                            if (key == "Task")
                            {
                                value = Strings.Task;
                            }
                            else if (key == "Meeting")
                            {
                                value = Strings.Meeting;
                            }
                            else
                            {
                                value = key;
                            }

                            if (String.IsNullOrEmpty(value))
                            {
                                value = Strings.None;
                            }
                        }
                        else if (groupValue == "SubParentGrouping")
                        {
                            // Keys ending in " - 1" belong to children and are labeled SubItems;
                            // the parent's own key is labeled ParentItem.
                            value = key?.EndsWith(" - 1") == true ? Strings.SubItems : Strings.ParentItem;
                        }
                        else
                        {
                            value = key;
                        }
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Builds the heading for grouping level index: parent keys start with the localized
        /// ParentItem text and "-", custom fields use the field name, and other keys use the
        /// resource of the same name. SubParentGrouping is returned as the literal key, with no
        /// parent prefix.
        /// </summary>
        public string GetGroupingName(int index)
        {
            long fieldID;

            string value = "";
            if (GroupingField.Count > index)
            {
                string groupingGroup = GroupingField[index].Grouping;
                if (groupingGroup.StartsWith("ParentItem_"))
                {
                    groupingGroup = groupingGroup.Substring("ParentItem_".Length);
                    value += Strings.ParentItem + "-";
                }

                List<string> fields = groupingGroup.Split(new string[] { "_" }, StringSplitOptions.None).ToList();
                if (long.TryParse(groupingGroup, out fieldID) || (fields.Count > 1 && long.TryParse(fields[1], out fieldID)))
                {
                    var field = TemplatesFields.FieldsDic[fieldID];
                    value = value + field.Name;
                }
                else if (groupingGroup == "SubParentGrouping")
                {
                    value = "SubParentGrouping";
                }
                else
                {
                    value = value + Strings.ResourceManager.GetString(groupingGroup, Strings.Culture);
                }
            }
            return value;
        }

        /// <summary>
        /// Returns the Format flag of grouping level index, or false when that level does not
        /// exist.
        /// </summary>
        public bool GetGroupingFormat(int index)
        {
            bool value = false;
            if (GroupingField.Count > index)
            {
                value = GroupingField[index].Format;
            }
            return value;
        }

        /// <summary>
        /// Lists active favorite templates. When the AllowNonTypeItems setting is on, it defaults
        /// to true, and Task then Meeting are added at the front, both with ID 0. Straight quotes
        /// in every name are replaced.
        /// </summary>
        public List<IDValue> GetTemplatesList()
        {
            List<IDValue> templatesList = TemplatesFields.Templates.FindAll(i => i.Active && i.IsFavorite).ConvertAll(i => new IDValue(i.TemplateID, i.Name));
            bool allowNonTypeItems = SettingsModal.Modal.GetServerSettings("AllowNonTypeItems", true);
            if (allowNonTypeItems)
            {
                templatesList.Insert(0, new IDValue() { ID = 0, Value = Strings.Meeting });
                templatesList.Insert(0, new IDValue() { ID = 0, Value = Strings.Task });
            }
            templatesList.ForEach(i => { i.Value = i.Value.Replace("\"", "”"); });
            return templatesList;
        }

        /// <summary>
        /// Returns Low, Normal and High in that order, each with its enum value as ID and its
        /// localized name.
        /// </summary>
        public List<IDValue> GetPriorityList()
        {
            string P1key = PriorityEnum.Low.ToString();
            string P1Value = SelraNia.Shared.Resources.Enums.PriorityEnum.ResourceManager.GetString(P1key);

            string P2key = PriorityEnum.Normal.ToString();
            string P2Value = SelraNia.Shared.Resources.Enums.PriorityEnum.ResourceManager.GetString(P2key);

            string P3key = PriorityEnum.High.ToString();
            string P3Value = SelraNia.Shared.Resources.Enums.PriorityEnum.ResourceManager.GetString(P3key);

            List<IDValue> IDValueOfPriority = new List<IDValue>() { new IDValue((long)PriorityEnum.Low, P1Value), new IDValue((long)PriorityEnum.Normal, P2Value), new IDValue((long)PriorityEnum.High, P3Value) };
            return IDValueOfPriority;
        }

        /// <summary>
        /// Returns nine statuses in a fixed order, each with its enum value as ID and its localized
        /// name.
        /// </summary>
        public List<IDValue> GetStatusList()
        {
            List<IDValue> IDValueOfStatus = new List<IDValue>() { GetIDNameStatus(StatusEnum.Opened), GetIDNameStatus(StatusEnum.Closed), GetIDNameStatus(StatusEnum.Completed), GetIDNameStatus(StatusEnum.NoReply), GetIDNameStatus(StatusEnum.Archieved), GetIDNameStatus(StatusEnum.Received), GetIDNameStatus(StatusEnum.Reopened), GetIDNameStatus(StatusEnum.Canceled), GetIDNameStatus(StatusEnum.New) };

            return IDValueOfStatus;
        }

        public IDValue GetIDNameStatus(StatusEnum status)
        {
            string statusKey = status.ToString();
            string statusValue = SelraNia.Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(statusKey);
            IDValue idValueoOfStatus = new IDValue((long)status, statusValue);
            return idValueoOfStatus;
        }

        /// <summary>
        /// Reloads the folders on every call, which also refreshes foldersDic for later GetValue
        /// look-ups.
        /// </summary>
        public List<IDValue> GetFoldersList()
        {
            GetFolders();
            List<IDValue> IDValueOfFolders = foldersList.ConvertAll(i => new IDValue(i.FolderID, i.Name));
            return IDValueOfFolders;
        }

        /// <summary>
        /// Builds the same enum-value and localized-name pair that GetIDNameStatus returns for the
        /// given status.
        /// </summary>
        public IDValue GetIDValueFolders(StatusEnum status)
        {
            string key = status.ToString();
            string keyValue = SelraNia.Shared.Resources.Enums.StatusEnum.ResourceManager.GetString(key);
            IDValue idValueOfFolders = new IDValue((long)status, keyValue);
            return idValueOfFolders;
        }

        /// <summary>
        /// Turns HTML into plain text: null becomes "", straight quotes become typographic ones
        /// before the tags are stripped, non-breaking spaces and right-to-left marks become spaces,
        /// and the ends are trimmed.
        /// </summary>
        public string FixHtml(string str)
        {
            string description = (str ?? "");
            description = description.Replace("'", "’").Replace("\"", "”");
            description = HtmlHelperAspose.HtmlStripTags(description);
            description = description.Replace((char)160, ' ');//Remove html's &nbsp 
            description = description.Replace('\u200F', ' ');//Remove right-to-left mark
            return description.Trim();
        }

        public string GetHtmlString(string str)
        {
            if (String.IsNullOrEmpty(str))
                return "";
            // Reverses the quote replacement of FixHtml, then removes spaces before "<div>" in a
            // loop, since each pass removes only one space per occurrence.
            str = str.Replace("’", "'").Replace("”", "\"");
            while (str.IndexOf(" <div>") >= 0)
                str = str.Replace(" <div>", "<div>");
            // Adjacent div blocks get a line break between them, so separate paragraphs stay apart
            // when rendered.
            str = str.Replace("</div><div>", "</div><br><div>");
            return str;
        }

        /// <summary>
        /// Removes the encoded comma "&amp;#44;" entirely, then normalizes comma spacing: "A,B"
        /// becomes "A, B", and an existing "A, B" returns to one space. A null input gives "".
        /// </summary>
        public string FixUsersNames(string text)
        {
            if (text != null)
            {
                text = text.Replace("&#44;", "");
                text = text.Replace(",", ", ");
                text = text.Replace(",  ", ", ");
            }
            else
                text = "";
            return text;
        }

        // Clear data for XML or JSON export
        public void ClearData(Item item)
        {
            item.Description = ""; //Set description text to empty string since we should never export an html description
            // Activities, SubItems, Attachments and ParentItems must not be null, because they are
            // cleared without a check.
            item.Activities.Clear();
            item.SubItems.Clear();
            item.Attachments.Clear();
            item.ParentItems.Clear();
            item.AppearsIn = "";
            if (item.FieldsValues != null && item.FieldsValues.Count > 0)
            {
                try
                {
                    foreach (var field in item.FieldsValues)
                    {
                        // Only custom values that start with "<" are treated as HTML. If stripping
                        // fails, the error is logged and later values stay as they were.
                        if (!string.IsNullOrEmpty(field.Value) && field.Value.StartsWith("<"))
                        {
                            field.Value = HtmlHelperAspose.HtmlStripTags(field.Value);
                        }
                    }
                }
                catch (Exception)
                {
                    Log.ServerLog.Error("ClearData - Failed removing html from custom fields in JSON");
                }
            }
        }

        /// <summary>
        /// For PDF output, removes right-to-left marks and looks at the first Latin or Hebrew
        /// letter; when it is Hebrew and not the first character, "prefix:" and a line break are
        /// put in front of the text. Text that starts with a letter is left unchanged.
        /// </summary>
        public string FixRtlText(string text, string prefix)
        {
            if (isPdf == true)    // Fix for Hebrew reports
            {
                if (text != null && text.Length > 0)
                {
                    text = text.Replace("\u200F".ToString(), "");
                    for (int i = 0; i < text.Length; i++)
                    {
                        char c = text[i];
                        if (c >= '\u05D0' && c <= '\u05EA')
                        {
                            if (i > 0)
                            {
                                text = prefix + ":" + "\r\n" + text;
                            }
                            break;
                        }
                        else if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                        {
                            break;
                        }
                    }
                }
            }
            return text;
        }

        /// <summary>
        /// Loads the delegate's folders, keeps only those owned by DelegateID, gives them full path
        /// names, and indexes them by ID. CreateFolderHierarchy adds each ID at most once, so
        /// ToDictionary gets no duplicate keys.
        /// </summary>
        public void GetFolders()
        {
            List<SelraNia.Common.Entities.FolderItem> folderList = GlobalSettings.Logic.FolderLogic.GetUserFolders(DelegateID, false);
            folderList.RemoveAll(i => i.PrincipalID != DelegateID);
            foldersList = CreateFolderHierarchy(folderList);
            foldersDic = foldersList.ToDictionary(f => f.FolderID);
        }

        /// <summary>
        /// Builds copies of the folders with full path names, one pass at a time. A folder whose
        /// parent ID is 100 keeps its own name; any other folder is added once its parent is
        /// placed, as "parent path/name", for example "A/B". Passes stop when all folders are
        /// placed or a pass adds none, so folders with unplaced parents are left out.
        /// </summary>
        public List<SelraNia.Common.Entities.FolderItem> CreateFolderHierarchy(List<SelraNia.Common.Entities.FolderItem> foldersList)
        {
            List<SelraNia.Common.Entities.FolderItem> folderList = new List<SelraNia.Common.Entities.FolderItem>();

            Dictionary<long, SelraNia.Common.Entities.FolderItem> myDict = new Dictionary<long, SelraNia.Common.Entities.FolderItem>();
            if (foldersList != null)
                while (folderList.Count < foldersList.Count)
                {
                    int countBefore = folderList.Count;
                    for (int j = 0; j < foldersList.Count; j++)
                    {
                        SelraNia.Common.Entities.FolderItem f = new SelraNia.Common.Entities.FolderItem()
                        {
                            FolderID = foldersList[j].FolderID,
                            Name = foldersList[j].Name,
                            ParentFolderID = foldersList[j].ParentFolderID,
                            PrincipalID = foldersList[j].PrincipalID
                        };
                        if (!myDict.ContainsKey(f.FolderID))
                        {
                            if (f.ParentFolderID == 100)
                            {
                                myDict.Add(f.FolderID, new SelraNia.Common.Entities.FolderItem()
                                {
                                    FolderID = f.FolderID,
                                    Name = f.Name,
                                    ParentFolderID = f.ParentFolderID,
                                    PrincipalID = f.PrincipalID
                                });
                                folderList.Add(f);
                            }
                            else
                                if (myDict.ContainsKey(f.ParentFolderID))
                            {
                                string nameModified = myDict[f.ParentFolderID].Name + "/" + f.Name;
                                SelraNia.Common.Entities.FolderItem fModified = new SelraNia.Common.Entities.FolderItem()
                                {
                                    FolderID = f.FolderID,
                                    Name = nameModified,
                                    ParentFolderID = f.ParentFolderID,
                                    PrincipalID = f.PrincipalID
                                };

                                myDict.Add(fModified.FolderID, fModified);
                                folderList.Add(fModified);
                            }
                        }
                    }
                    if (folderList.Count == countBefore)
                        break;
                }
            return folderList;
        }

        /// <summary>
        /// Joins up to limit activities (zero or less means all). Each entry is the localized "In"
        /// text, the date, a line break, the user and the stripped text, and entries are separated
        /// by a blank line. Rich comments use their rich description only for Comments and
        /// UserActivities columns.
        /// </summary>
        public string GetActivitiesText(List<Activity> activities, int limit, ColumnItem column)
        {
            string actText = "";
            string newLine = "";
            int actCels = 0;
            string sIn = Strings.ResourceManager.GetString("In", Strings.Culture);

            if (GetLang() == "he-IL")
            {
                // Hebrew output gets "- " after the "In" word, before the date.
                sIn = sIn + "- ";
            }

            foreach (Activity a in activities)
            {
                if (limit <= 0 || actCels < limit)
                {
                    string desc = a.SysText;

                    if (a.ActivityType == ActivityTypeEnum.RichComment)
                    {
                        if ((column.Name == "Comments") || (column.Name == "UserActivities"))
                        {
                            desc = a.RichDescription;
                        }
                    }

                    // The time setting comes from the UseDateTime field given to the constructor,
                    // not from the item's template as in GetValue.
                    actText += String.Format("{0}{1}{2}{3}{4}{5}", newLine, sIn, GetDateOrDateTimeFormat(a.CreatedOn, UseDateTime), "\r\n", a.SysUser, " " + FixHtml(desc));
                    newLine = "\r\n\r\n";
                    actCels++;
                }
            }
            return actText;
        }

        public string GetDateOrDateTimeFormat(DateTime dateTime, bool useDateTime)
        {
            var string_time = useDateTime ? GetDateTimeFormat(dateTime) : GetDateFormat(dateTime);
            return string_time;
        }

        /// <summary>
        /// Joins every value stored for the field, one per principal, as "name:", a line break and
        /// the value, with a blank line between principals.
        /// </summary>
        public string GetTextByFieldID(Item item, long fieldID)
        {
            List<FieldValue> customFields = GetValuesByFieldID(item, fieldID);
            string text = "";
            string separator = "";
            foreach (var customField in customFields)
            {
                text = text + separator + customField.PrincipalName + ":" + "\r\n" + customField.Value;
                separator = "\r\n\r\n";
            }
            return text;
        }

        public List<FieldValue> GetValuesByFieldID(Item item, long fieldID)
        {
            List<FieldValue> customFields = item.FieldsValues.FindAll(i => i.FieldID == fieldID);
            return customFields;
        }

        /// <summary>
        /// Parses text in either JSON date form, with or without the "T", and formats the date for
        /// the user; text matching neither form gives an empty string.
        /// </summary>
        public string GetDateFormat(string sDateTime)
        {
            DateTime dateTime;
            string sdt = "";
            if (DateTime.TryParseExact(sDateTime, SelraNia.Server.Common.Helpers.Config.JSONDate, null, System.Globalization.DateTimeStyles.None, out dateTime))
            {
                sdt = GetDateFormat(dateTime);
            }
            else if (DateTime.TryParseExact(sDateTime, SelraNia.Server.Common.Helpers.Config.JSONDateNoT, null, System.Globalization.DateTimeStyles.None, out dateTime))
            {
                sdt = GetDateFormat(dateTime);
            }
            return sdt;
        }

        /// <summary>
        /// The same two-format parse as GetDateFormat, but the output includes the time through the
        /// user's date-time format.
        /// </summary>
        public string GetDateTimeFormat(string sDateTime)
        {
            DateTime dateTime;
            string sdt = "";
            if (DateTime.TryParseExact(sDateTime, SelraNia.Server.Common.Helpers.Config.JSONDate, null, System.Globalization.DateTimeStyles.None, out dateTime))
            {
                sdt = GetDateTimeFormat(dateTime);
            }
            else if (DateTime.TryParseExact(sDateTime, SelraNia.Server.Common.Helpers.Config.JSONDateNoT, null, System.Globalization.DateTimeStyles.None, out dateTime))
            {
                sdt = GetDateTimeFormat(dateTime);
            }
            return sdt;
        }

        /// <summary>
        /// Uses dd/MM/yyyy unless the user's DateFormat starts with MM/dd/yyyy. The delegate's
        /// setting wins when a delegate exists, even when its DateFormat is null.
        /// </summary>
        public string GetDateFormat(DateTime dateTime)
        {
            string format = "dd/MM/yyyy";
            if (Delegate != null)
            {
                if (Delegate.DateFormat != null)
                {
                    if (Delegate.DateFormat.StartsWith("MM/dd/yyyy"))
                    {
                        format = "MM/dd/yyyy";
                    }
                }
            }
            else if (Principal != null)
            {
                if (Principal.DateFormat != null)
                {
                    if (Principal.DateFormat.StartsWith("MM/dd/yyyy"))
                    {
                        format = "MM/dd/yyyy";
                    }
                }
            }
            string dateTimeFormat = dateTime.ToString(format);
            return dateTimeFormat;
        }

        /// <summary>
        /// Uses the user's DateFormat string directly as the .NET format, falling back to
        /// dd/MM/yyyy HH:mm; the delegate's format wins over the principal's.
        /// </summary>
        public string GetDateTimeFormat(DateTime dateTime)
        {
            string format = "dd/MM/yyyy HH:mm";
            if (Delegate != null)
            {
                if (Delegate.DateFormat != null)
                {
                    format = Delegate.DateFormat;
                }
            }
            else if (Principal != null)
            {
                if (Principal.DateFormat != null)
                {
                    format = Principal.DateFormat;
                }
            }
            string dateTimeFormat = dateTime.ToString(format);
            return dateTimeFormat;
        }

        /// <summary>
        /// Decodes base64 into an Image; invalid base64 throws FormatException. The stream is left
        /// open on purpose, because GDI+ needs the stream behind an Image to stay open while the
        /// image is in use.
        /// </summary>
        public Image Base64ToImage(string base64String)
        {
            // Convert Base64 String to byte[]
            byte[] imageBytes = Convert.FromBase64String(base64String);
            System.IO.MemoryStream ms = new System.IO.MemoryStream(imageBytes, 0, imageBytes.Length);

            // Convert byte[] to Image
            ms.Write(imageBytes, 0, imageBytes.Length);
            Image image = Image.FromStream(ms, true);
            return image;
        }

        /// <summary>
        /// Static, so a single lock object is shared by every instance of this class and its
        /// subclasses.
        /// </summary>
        public static object syncLock = new object();
    }
}
