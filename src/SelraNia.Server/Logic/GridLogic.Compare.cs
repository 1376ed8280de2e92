using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Common;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Common.Logging;
using SelraNia.Server.Common.Resources;


namespace SelraNia.Server.Logic
{
    public partial class GridLogic : SelraNia.Server.Data.Dashboard.BaseModal
    {
        #region GetParentFolderID
        /// <summary>
        /// Sorts by a field of the first parent item only. Returns null when the column's data type
        /// is not in FieldDataTypeDic or maps to null, so callers must check for null. A FolderName
        /// of "ActionBox" counts as empty.
        /// </summary>
        private Comparison<Item> GetColumnParentFieldCompare(ColumnItem viewColumn, String field)
        {
            Comparison<Item> retVal = null;

            if (GridLogic.FieldDataTypeDic.ContainsKey((SelraNia.Common.Types.FieldDataTypeEnum)viewColumn.DataType))
            {
                FieldDataTypeCompare compareDelegate = GridLogic.FieldDataTypeDic[(SelraNia.Common.Types.FieldDataTypeEnum)viewColumn.DataType];
                if (compareDelegate != null)
                {
                    retVal = delegate(Item item1, Item item2)
                    {
                        String value1 = null;
                        if (item1.ParentItems != null && item1.ParentItems.Count > 0 && item1.ParentItems[0].Fields.ContainsKey(field))
                        {
                            value1 = item1.ParentItems[0].Fields[field].Value;
                            if (field == "FolderName" && value1 == "ActionBox")
                            {
                                value1 = "";
                            }
                        }

                        String value2 = null;
                        if (item2.ParentItems != null && item2.ParentItems.Count > 0 && item2.ParentItems[0].Fields.ContainsKey(field))
                        {
                            value2 = item2.ParentItems[0].Fields[field].Value;
                            if (field == "FolderName" && value2 == "ActionBox")
                            {
                                value2 = "";
                            }
                        }

                        // Empty or missing values sort before any value, and two of them are
                        // equal. compareDelegate therefore only ever sees non-empty strings.
                        if (String.IsNullOrEmpty(value2))
                        {
                            return String.IsNullOrEmpty(value1) ? 0 : 1;
                        }
                        if (String.IsNullOrEmpty(value1))
                        {
                            return -1;
                        }

                        return compareDelegate(value1, value2);
                    };
                }
            }

            return retVal;
        }

        private int DocIDCompare(Item item1, Item item2)
        {
            return NumericCompare(item1.DocID.ToString(), item2.DocID.ToString());
        }

        private int SubjectCompare(Item item1, Item item2)
        {
            // String.Compare is culture-sensitive and orders null before any string.
            return String.Compare(item1.Subject, item2.Subject);
        }

        private int TOCompare(Item item1, Item item2)
        {
            return UsersCompare(item1.TO, item2.TO);
        }

        private int FromCompare(Item item1, Item item2)
        {
            // From must not be null. A null Name is allowed, and String.Compare orders null before
            // any string.
            return String.Compare(item1.From.Name, item2.From.Name);
        }

        private int CCCompare(Item item1, Item item2)
        {
            return UsersCompare(item1.CC, item2.CC);
        }

        private int FolderNameCompare(Item item1, Item item2)
        {
            // A null folder, an empty name and "ActionBox" all format to "" and sort together,
            // ahead of named folders.
            return String.Compare(FolderNameFormatter(item1), FolderNameFormatter(item2));
        }

        private string FolderNameFormatter(Item dataItem)
        {
            String formattedText = "";

            if (dataItem.Folder != null)
            {
                if (dataItem.Folder.Name != null && dataItem.Folder.Name != "")
                {
                    if (dataItem.Folder.Name == "ActionBox")
                    {
                        formattedText = "";
                    }
                    else
                    {
                        formattedText = dataItem.Folder.Name;
                    }
                }
            }

            return formattedText;
        }

        private int TemplateNameCompare(Item item1, Item item2)
        {
            // Template must not be null. With a Template.ID of 0 or less, the localized Meeting
            // name is used for DocType 2 and the Task name for any other DocType.
            string name1 = item1.Template.ID > 0 ? item1.Template.Name : (item1.DocType == 2 ? Strings.Meeting : Strings.Task);
            string name2 = item2.Template.ID > 0 ? item2.Template.Name : (item2.DocType == 2 ? Strings.Meeting : Strings.Task);

            return String.Compare(name1, name2);
        }

        private int StatusCompare(Item item1, Item item2)
        {
            return NumericCompare(item1.Status.ToString(), item2.Status.ToString());
        }

        private int CreatedOnCompare(Item item1, Item item2)
        {
            // A missing date becomes DateTime.MinValue, so items without one sort before every
            // dated item. The other date comparers use the same rule.
            return DateTime.Compare(item1.CreatedOn ?? DateTime.MinValue, item2.CreatedOn ?? DateTime.MinValue);
        }

        private int DueDateCompare(Item item1, Item item2)
        {
            return DateTime.Compare(item1.DueDate ?? DateTime.MinValue, item2.DueDate ?? DateTime.MinValue);
        }

        private int EndDateCompare(Item item1, Item item2)
        {
            return DateTime.Compare(item1.EndDate ?? DateTime.MinValue, item2.EndDate ?? DateTime.MinValue);
        }

        private int StartDateCompare(Item item1, Item item2)
        {
            return DateTime.Compare(item1.StartDate ?? DateTime.MinValue, item2.StartDate ?? DateTime.MinValue);
        }

        private int PublishedDateCompare(Item item1, Item item2)
        {
            return DateTime.Compare(item1.PublishedDate ?? DateTime.MinValue, item2.PublishedDate ?? DateTime.MinValue);
        }

        private int ModifiedOnCompare(Item item1, Item item2)
        {
            return DateTime.Compare(item1.ModifiedOn ?? DateTime.MinValue, item2.ModifiedOn ?? DateTime.MinValue);
        }

        private int OriginalDueDateCompare(Item item1, Item item2)
        {
            return DateTime.Compare(item1.OriginalDueDate ?? DateTime.MinValue, item2.OriginalDueDate ?? DateTime.MinValue);
        }

        private int StatusDateCompare(Item item1, Item item2)
        {
            return DateTime.Compare(item1.StatusDate ?? DateTime.MinValue, item2.StatusDate ?? DateTime.MinValue);
        }

        private int PriorityCompare(Item item1, Item item2)
        {
            return NumericCompare(item1.Priority.ToString(), item2.Priority.ToString());
        }

        private int DocTypeCompare(Item item1, Item item2)
        {
            // DocType 1 sorts by the localized Task name, and every other value by the Meeting
            // name.
            return String.Compare(item1.DocType == 1 ? Strings.Task : Strings.Meeting, item2.DocType == 1 ? Strings.Task : Strings.Meeting);
        }

        /// <summary>
        /// Compares whole days late. 36 hours past due is 1.5 days, which Math.Round turns into 2;
        /// it rounds halves to even, so 2.5 days also becomes 2. No due date, a future due date, or
        /// an OnTimeStatus other than -1 all count as 0.
        /// </summary>
        private int LateTimeCompare(Item item1, Item item2)
        {
            const int ONE_DAY_IN_MIL = 86400000;
            // DateTime.Now is read on every call, so during one sort the reference time moves
            // slightly between comparisons.
            DateTime now = DateTime.Now;
            DateTime dueDate1 = item1.DueDate ?? DateTime.MinValue;
            DateTime dueDate2 = item2.DueDate ?? DateTime.MinValue;

            // A missing due date yields -1, which the next line clamps to 0 like any date not yet
            // due.
            double val1 = dueDate1 != DateTime.MinValue  ? Math.Round( ( now - dueDate1 ).TotalMilliseconds / ONE_DAY_IN_MIL) : -1.0;
            val1 = val1 > 0 ? val1 : 0.0;
            if (item1.OnTimeStatus != -1)
            { //Item not late.
                val1 = 0.0;
            }

            double val2 = dueDate2 != DateTime.MinValue ? Math.Round( ( now - dueDate2 ).TotalMilliseconds / ONE_DAY_IN_MIL) : -1.0;
            val2 = val2 > 0 ? val2 : 0.0;
            if (item2.OnTimeStatus != -1)
            { //Item not late.
                val2 = 0.0;
            }

            // Both day counts are non-empty strings here, so NumericCompare only does the float
            // comparison.
            return NumericCompare(val1.ToString(), val2.ToString());
        }

        private int DescriptionCompare(Item item1, Item item2)
        {
            return String.Compare(item1.Description, item2.Description);
        }

        private int AttachCountCompare(Item item1, Item item2)
        {
            // A null list and an empty list both count as 0 attachments.
            int count1 = item1.Attachments != null && item1.Attachments.Count > 0 ? item1.Attachments.Count : 0;
            int count2 = item2.Attachments != null && item2.Attachments.Count > 0 ? item2.Attachments.Count : 0;
            return NumericCompare(count1.ToString(), count2.ToString());
        }

        private int SubItemsCompare(Item item1, Item item2)
        {
            int count1 = item1.SubItems != null && item1.SubItems.Count > 0 ? item1.SubItems.Count : 0;
            int count2 = item2.SubItems != null && item2.SubItems.Count > 0 ? item2.SubItems.Count : 0;
            return NumericCompare(count1.ToString(), count2.ToString());
        }

        private int ActualWorkDurationCompare(Item item1, Item item2)
        {
            // A missing duration becomes "", which NumericCompare places below every value,
            // including 0.
            string value1 = item1.ActualWorkDuration.HasValue ? item1.ActualWorkDuration.ToString() : "";
            string value2 = item2.ActualWorkDuration.HasValue ? item2.ActualWorkDuration.ToString() : "";

            return NumericCompare(value1, value2);
        }

        /// <summary>
        /// Returns the comparison function of a given custom field.
        /// </summary>
        /// <param name="viewColumn">The custom field column.</param>
        /// <returns>A delegate that compares the values of the given custom field between two items.</returns>
        public Comparison<Item> GetColumnCustomFieldCompare(ColumnItem viewColumn)
        {
            // Uses the same null return and empty-value rule as GetColumnParentFieldCompare.
            // Values come from GetCustomFieldValue with the culture "he-IL", so each compare
            // delegate must accept the string form that call produces. DateCompare, for one,
            // throws if a value doesn't match its exact pattern.
            Comparison<Item> retVal = null;

            if (GridLogic.FieldDataTypeDic.ContainsKey((SelraNia.Common.Types.FieldDataTypeEnum)viewColumn.DataType))
            {
                FieldDataTypeCompare compareDelegate = GridLogic.FieldDataTypeDic[(SelraNia.Common.Types.FieldDataTypeEnum)viewColumn.DataType];
                if (compareDelegate != null)
                {
                    retVal = delegate(Item item1, Item item2)
                    {     
                        String value1 = item1.GetCustomFieldValue(viewColumn.FieldID, 0, false, null, "he-IL");
                        String value2 = item2.GetCustomFieldValue(viewColumn.FieldID, 0, false, null, "he-IL");

                        if (String.IsNullOrEmpty(value2))
                        {
                            return String.IsNullOrEmpty(value1) ? 0 : 1;
                        }
                        if (String.IsNullOrEmpty(value1))
                        {
                            return -1;
                        }

                        return compareDelegate(value1, value2);
                    };
                }
            }

            return retVal;
        }

        /// <summary>
        /// Compares 2 values of the Bool table. If either value is null, then it [the null value] will be the smaller one.
        /// </summary>
        /// <param name="value1">The first value</param>
        /// <param name="value2">The second value</param>
        /// <returns>-1 if value1 smaller than value2, 0 if equal, 1 if value1 is bigger than value2</returns>
        private int BoolCompare(string value1, string value2)
        {
            return NumericCompare(value1, value2);
        }

        /// <summary>
        /// Compares 2 values of the Date table. If either value is null, then it [the null value] will be the smaller one.
        /// </summary>
        /// <param name="value1">The first value</param>
        /// <param name="value2">The second value</param>
        /// <returns>-1 if value1 smaller than value2, 0 if equal, 1 if value1 is bigger than value2</returns>
        private int DateCompare(string value1, string value2)
        {
            // Empty checks come before parsing, so empty strings never reach ParseExact and they
            // sort first.
            if (string.IsNullOrEmpty(value1) && string.IsNullOrEmpty(value2))
            {
                return 0;
            }
            if (string.IsNullOrEmpty(value1))
            {
                return -1;
            }
            if (string.IsNullOrEmpty(value2))
            {
                return 1;
            }

            // The 'T' is swapped for a space so that both "yyyy-MM-ddTHH:mm:ss" and "yyyy-MM-dd
            // HH:mm:ss" parse. Fractional seconds, an offset or a missing time part make
            // ParseExact throw FormatException.
            DateTime d1 = DateTime.ParseExact(value1.Replace('T', ' '), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            DateTime d2 = DateTime.ParseExact(value2.Replace('T', ' '), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            return DateTime.Compare(d1, d2);
        }

        /// <summary>
        /// Compares 2 values of the Float table. If either value is null, then it [the null value] will be the smaller one.
        /// </summary>
        /// <param name="value1">The first value</param>
        /// <param name="value2">The second value</param>
        /// <returns>-1 if value1 smaller than value2, 0 if equal, 1 if value1 is bigger than value2</returns>
        private int FloatCompare(string value1, string value2)
        {
            return NumericCompare(value1, value2);
        }

        /// <summary>
        /// Compares 2 values of the Lookup table. If either value is null, then it [the null value] will be the smaller one.
        /// </summary>
        /// <param name="value1">The first value</param>
        /// <param name="value2">The second value</param>
        /// <returns>-1 if value1 smaller than value2, 0 if equal, 1 if value1 is bigger than value2</returns>
        private int LookupCompare(string value1, string value2)
        {
            return String.Compare(value1, value2);
        }

        /// <summary>
        /// Compares 2 values of the Text table. If either value is null, then it [the null value] will be the smaller one.
        /// </summary>
        /// <param name="value1">The first value</param>
        /// <param name="value2">The second value</param>
        /// <returns>-1 if value1 smaller than value2, 0 if equal, 1 if value1 is bigger than value2</returns>
        private int TextCompare(string value1, string value2)
        {
            return String.Compare(value1, value2);
        }

        /// <summary>
        /// Compares 2 values of the MultiLookup table. If either value is null, then it [the null value] will be the smaller one.
        /// </summary>
        /// <param name="value1">The first value</param>
        /// <param name="value2">The second value</param>
        /// <returns>-1 if value1 smaller than value2, 0 if equal, 1 if value1 is bigger than value2</returns>
        private int MultiLookupCompare(string value1, string value2)
        {
            return String.Compare(value1, value2);
        }

        /// <summary>
        /// Compares 2 values of the User table. If either value is null, then it [the null value] will be the smaller one.
        /// </summary>
        /// <param name="value1">The first value</param>
        /// <param name="value2">The second value</param>
        /// <returns>-1 if value1 smaller than value2, 0 if equal, 1 if value1 is bigger than value2</returns>
        private int UserCompare(string value1, string value2)
        {
            return String.Compare(value1, value2);
        }

        /// <summary>
        /// Compares 2 values of any of the numeric type tables - Bool, Float, Lookup...
        /// </summary>
        /// <param name="value1">First value</param>
        /// <param name="value2">Second value</param>
        /// <returns>-1 if value1 smaller than value2, 0 if equal, 1 if value1 is bigger than value2. If either value is null, then it [the null value] will be the smaller one.</returns>
        private int NumericCompare(string value1, string value2)
        {
            // value2 is checked first so that two empty values return 0 rather than -1.
            if (string.IsNullOrEmpty(value2))
            {
                return string.IsNullOrEmpty(value1) ? 0 : 1;
            }
            if (string.IsNullOrEmpty(value1))
            {
                return -1;
            }

            // float.Parse uses the current culture and throws FormatException on text that isn't a
            // number. The sign of the difference gives -1, 0 or 1. For example, "2" against "10"
            // gives -1, where String.Compare would give 1.
            float result = float.Parse(value1) - float.Parse(value2);
            return Math.Sign(result);
        }

        private int UsersCompare(List<IDNameItem> value1, List<IDNameItem> value2)
        {
            // Only the both-null case returns early; a single null list is treated like an empty
            // one.
            if (value1 == null && value2 == null)
            {
                return 0;
            }

            List<String> userName1List = new List<String>();
            List<String> userName2List = new List<String>();

            if (value1 != null)
            {
                foreach (IDNameItem item in value1)
                {
                    userName1List.Add(item.Name);
                }
            }

            if (value2 != null)
            {
                foreach (IDNameItem item in value2)
                {
                    userName2List.Add(item.Name);
                }
            }

            // Names are joined with commas and compared as one string, so list order matters and
            // only the first differing name counts. For example, ["a","b"] gives "a,b", which
            // sorts before "b". A null list and an empty list compare equal.
            String value11 = String.Join(",", userName1List);
            String value22 = String.Join(",", userName2List);

            if (String.IsNullOrEmpty(value22))
            {
                return String.IsNullOrEmpty(value11) ? 0 : 1;
            }
            if (String.IsNullOrEmpty(value11))
            {
                return -1;
            }

            return String.Compare(value11, value22);
        }

        /// <summary>
        /// Same ordering as the IDNameItem overload, for lists whose entries also carry a status.
        /// </summary>
        private int UsersCompare(List<IDNameItemWithStatus> value1, List<IDNameItemWithStatus> value2)
        {
            if (value1 == null && value2 == null)
            {
                return 0;
            }

            List<String> userName1List = new List<String>();
            List<String> userName2List = new List<String>();

            if (value1 != null)
            {
                foreach (IDNameItemWithStatus item in value1)
                {
                    userName1List.Add(item.Name);
                }
            }

            if (value2 != null)
            {
                foreach (IDNameItemWithStatus item in value2)
                {
                    userName2List.Add(item.Name);
                }
            }

            String value11 = String.Join(",", userName1List);
            String value22 = String.Join(",", userName2List);

            if (String.IsNullOrEmpty(value22))
            {
                return String.IsNullOrEmpty(value11) ? 0 : 1;
            }
            if (String.IsNullOrEmpty(value11))
            {
                return -1;
            }

            return String.Compare(value11, value22);
        }

        /// <summary>
        /// Adds ParentFolderIDs to items
        /// </summary>
        /// <param name="viewItem">View</param>
        /// <param name="principalID">Owner - used to determine the containing folder if it's under a shared folder</param>
        /// <param name="delegateID">This is the delegator - that's the principal whose view we're displaying</param>
        /// <param name="items">Items to check</param>
        private void AddParentFolderID(ViewItem viewItem, long principalID, long delegateID, ref List<Item> items)
        {
            // Here delegateID is only logged, and the lookup uses principalID. Every wrapper below
            // passes "" as archiveDB.
            Log.Debug("Entering AddParentFolderID principalID: " + principalID + ", delegateID: " + delegateID + ", viewID: " + viewItem.ViewID);
            if (this.NeedToGetParentFolderID(viewItem.Columns, ColumnEnum.ColumnEnum_NotDefined))
            {
                Log.Debug("Adding ParentFolderID to items");
                this.AddParentFolderID<Item>(principalID, ref items, "");
            }
            Log.Debug("Exiting AddParentFolderID");
        }

        /// <summary>
        /// Adds ScheduledTo responses to the items
        /// </summary>
        /// <param name="viewItem">View</param>
        /// <param name="principalID">Owner - used to determine the containing folder if it's under a shared folder</param>
        /// <param name="delegateID">This is the delegator - that's the principal whose view we're displaying</param>
        /// <param name="items">Items to check</param>
        private void AddScheduledTo(ViewItem viewItem, long principalID, long delegateID, ref List<Item> items)
        {
            Log.Debug("Entering AddScheduledTo principalID: " + principalID + ", delegateID: " + delegateID + ", viewID: " + viewItem.ViewID);
            if (Modal.NeedToGetScheduledToForView(viewItem.Columns, ColumnEnum.ColumnEnum_NotDefined))
            {
                Log.Debug("Adding ScheduledTo to items");
                // The IDs of all items are passed, so an empty item list sends "-1" to the SQL
                // builder.
                Modal.AddScheduledTo<Item>(principalID, ref items, items.Select(item => item.DocID).ToArray(), "");
            }
            Log.Debug("Exiting AddScheduledTo");
        }

        /// <summary>
        /// Add DocPrincipalsData
        /// </summary>
        /// <param name="viewItem">View</param>
        /// <param name="principalID">Owner - used to determine the containing folder if it's under a shared folder</param>
        /// <param name="delegateID">This is the delegator - that's the principal whose view we're displaying</param>
        /// <param name="items">Items to check</param>
        private void AddDocPrincipalsData(ViewItem viewItem, long principalID, long delegateID, ref List<Item> items)
        {
            Log.Debug("Entering AddDocPrincipalsData principalID: " + principalID + ", delegateID: " + delegateID + ", viewID: " + viewItem.ViewID);
            if (Modal.NeedToAddDocPrincipalsDataForView(viewItem.Columns, ColumnEnum.ColumnEnum_NotDefined))
            {
                Log.Debug("Adding doc principals data items");
                Modal.AddDocPrincipalsData<Item>(ref items, items.Select(item => item.DocID).ToArray(), "");
            }
            Log.Debug("Exiting AddDocPrincipalsData");
        }

        /// <summary>
        /// Adds Item Attachments
        /// </summary>
        /// <param name="viewItem">View</param>
        /// <param name="principalID">Owner - used to determine the containing folder if it's under a shared folder</param>
        /// <param name="delegateID">This is the delegator - that's the principal whose view we're displaying</param>
        /// <param name="items">Items to check</param>
        private void AddItemAttachments(ViewItem viewItem, long principalID, long delegateID, ref List<Item> items)
        {
            Log.Debug("Entering AddItemAttachments principalID: " + principalID + ", delegateID: " + delegateID + ", viewID: " + viewItem.ViewID);
            if (Modal.NeedToGetAttachmentsForView(viewItem.Columns, ColumnEnum.ColumnEnum_NotDefined))
            {
                Log.Debug("Adding attachment info items");
                // Unlike the other wrappers, delegateID is passed on here, for the lock query and
                // the per-item attachment call.
                Modal.AddAttachments<Item>(ref items, items.Select(item => item.DocID).ToArray(), principalID, delegateID, "");
            }
            Log.Debug("Exiting AddItemAttachments");
        }

        /// <summary>
        /// Add Item SubItemsList
        /// </summary>
        /// <param name="viewItem">View</param>
        /// <param name="principalID">Owner - used to determine the containing folder if it's under a shared folder</param>
        /// <param name="delegateID">This is the delegator - that's the principal whose view we're displaying</param>
        /// <param name="items">Items to check</param>
        private void AddItemSubItemsList(ViewItem viewItem, long principalID, long delegateID, ref List<Item> items)
        {
            Log.Debug("Entering AddItemSubItemsList principalID: " + principalID + ", delegateID: " + delegateID + ", viewID: " + viewItem.ViewID);
            if (Modal.NeedToGetSubItemsListForView(viewItem.Columns, ColumnEnum.ColumnEnum_NotDefined))
            {
                Log.Debug("Adding sub items info to items");
                Modal.AddSubItemsList<Item>(ref items, items.Select(item => item.DocID).ToArray(), "");
            }
            Log.Debug("Exiting AddItemSubItemsList");
        }

        /// <summary>
        /// Add parent items' user status
        /// </summary>
        /// <param name="viewItem">View</param>
        /// <param name="principalID">Owner - used to determine the containing folder if it's under a shared folder</param>
        /// <param name="delegateID">This is the delegator - that's the principal whose view we're displaying</param>
        /// <param name="items">Items to check</param>
        private void AddItemUserStatusToParentItems(ViewItem viewItem, long principalID, long delegateID, ref List<Item> items)
        {
            Log.Debug("Entering AddItemUserStatusToParentItems principalID: " + principalID + ", delegateID: " + delegateID + ", viewID: " + viewItem.ViewID);
            if (Modal.NeedToGetUserStatusForView(viewItem.Columns, ColumnEnum.ColumnEnum_ParentUserStatusCached))
            {
                Log.Debug("Adding parent user status to items");
                // The principal object belongs to delegateID, while templates are loaded for
                // principalID. Only the first parent of each item is used, and items without
                // parents add no ID, so docIDs can be shorter than items.
                PrincipalItem principal = DashboardModal.Modal.GetPrincipal(delegateID, false, false);
                long[] docIDs = items.Where(item => item.ParentItems != null && item.ParentItems.Count > 0).Select(item => item.ParentItems[0].DocID).ToArray();
                TemplatesFields allTemplates = TemplateModal.Modal.GetTemplates(principalID, true, false);
                Log.Debug("ExportToExcel - got " + (((allTemplates != null && allTemplates.Templates != null) ? allTemplates.Templates.Count : 0)) + " templates and " + (((allTemplates != null && allTemplates.Fields != null) ? allTemplates.Fields.Count : 0)) + " fields");
                Modal.AddParentUserStatus<Item>(principal, principalID, items, docIDs, allTemplates, "");
            }
            Log.Debug("Exiting AddItemUserStatusToParentItems");
        }

        /// <summary>
        /// Add items' user status
        /// </summary>
        /// <param name="viewItem">View</param>
        /// <param name="principalID">Owner - used to determine the containing folder if it's under a shared folder</param>
        /// <param name="delegateID">This is the delegator - that's the principal whose view we're displaying</param>
        /// <param name="items">Items to check</param>
        private void AddItemUserStatus(ViewItem viewItem, long principalID, long delegateID, ref List<Item> items)
        {
            Log.Debug("Entering AddItemUserStatus principalID: " + principalID + ", delegateID: " + delegateID + ", viewID: " + viewItem.ViewID);
            if (Modal.NeedToGetUserStatusForView(viewItem.Columns, ColumnEnum.ColumnEnum_NotDefined))
            {
                Log.Debug("Adding item user status to items");
                PrincipalItem principal = DashboardModal.Modal.GetPrincipal(delegateID, false, false);
                // Passes the DocIDs of all items, whereas the parent variant passes first-parent
                // IDs.
                Modal.AddUserStatus<Item>(principal, principalID, items, items.Select(item => item.DocID).ToArray(), "");
            }
            Log.Debug("Exiting AddItemUserStatus");
        }

        /// <summary>
        /// Add parent items' activities
        /// </summary>
        /// <param name="viewItem">View</param>
        /// <param name="principalID">Owner - used to determine the containing folder if it's under a shared folder</param>
        /// <param name="delegateID">This is the delegator - that's the principal whose view we're displaying</param>
        /// <param name="items">Items to check</param>
        private void AddItemActivitiesToParentItems(ViewItem viewItem, long principalID, long delegateID, ref List<Item> items)
        {
            Log.Debug("Entering AddItemActivitiesToParentItems principalID: " + principalID + ", delegateID: " + delegateID + ", viewID: " + viewItem.ViewID);
            if (Modal.NeedToGetItemActivitiesForView(viewItem.Columns, ColumnEnum.ColumnEnum_ParentItemActivityCached))
            {
                Log.Debug("Adding parent item activities to items");
                PrincipalItem principal = DashboardModal.Modal.GetPrincipal(delegateID, false, false);
                long[] docIDs = items.Where(item => item.ParentItems != null && item.ParentItems.Count > 0).Select(item => item.ParentItems[0].DocID).ToArray();
                TemplatesFields allTemplates = TemplateModal.Modal.GetTemplates(principalID, true, false);
                Log.Debug("Got " + (((allTemplates != null && allTemplates.Templates != null) ? allTemplates.Templates.Count : 0)) + " templates and " + (((allTemplates != null && allTemplates.Fields != null) ? allTemplates.Fields.Count : 0)) + " fields");

                int dayOffset = 0;
                // These starting values never reach AddParentItemActivities, because as out
                // parameters they must be assigned by GetActivitiesParams before it returns.
                String timeZone = "ActivitiesAndComments";
                Modal.GetActivitiesParams(viewItem, ColumnEnum.ColumnEnum_ParentItemActivityCached, out timeZone, out dayOffset);
                Modal.AddParentItemActivities<Item>(principal, principalID, items, docIDs, allTemplates, "", timeZone, dayOffset);
            }
            Log.Debug("Exiting AddItemActivitiesToParentItems");
        }
        #endregion
    }
}
