/*
 * Builds two dashboard summary tables from a list of grid items. Each row counts items by on-time
 * status (close, late or anything else) and by priority, and splits late items further into New or
 * InProgress. GetItemsByItemsTables groups items under every parent document of type 2 they belong
 * to, so one item can feed several rows. GetItemsByCustomFieldTables puts each item in exactly one
 * row, keyed by the value of a configured custom field. Both take the field id and field name from
 * the optional settings item and build rows in a dictionary with every counter starting at zero.
 * The counting rules are written out twice, so a change to one bucket must be made in both
 * methods.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Common;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Common;
using SelraNia.Shared.Web.Common.Entities.Enums;
using System;
using System.Collections.Concurrent;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {
        /// <summary>
        /// Returns a DocsTable whose rows are the distinct parent documents of type 2 found on the
        /// grid items. GridData holds only items that have at least one such parent, each listed
        /// once. With an empty grid list, both the table and GridData come back empty.
        /// </summary>
        public ABTable GetItemsByItemsTables(long delegateID, List<Item> gridItems, ViewItem view, SettingsTableItem settingsTableItem = null)
        {
            Log.Debug("Entering GetItemsByItemsTables");
            string templateIDs = null;
            long fieldID = 0;
            string fieldName = "";
            // Without settings, fieldID stays 0, so the parent field lookup below uses the key
            // "0", and FieldName is empty.
            if (settingsTableItem != null)
            {
                templateIDs = settingsTableItem.TemplateID.ToString();
                fieldID = settingsTableItem.FieldID;
                fieldName = settingsTableItem.FieldName;
            }
            // The names match the DocsTableItem counters filled below, with Name first because
            // rows here carry the parent subject.
            List<string> columns = new List<string>
                                       {
                                           "Name", "CustomField", "Items", "High", "Meduim", "Low", "CloseItems", "CloseHigh", "CloseMeduim",
                                           "CloseLow", "LateItems", "LateHighNew","LateMeduimNew","LateLowNew","LateHighInProgress","LateMeduimInProgress","LateLowInProgress",
                                           "OnTimeItems", "OnTimeHigh", "OnTimeMeduim", "OnTimeLow"
                                       };
            ABTable res = new ABTable { Type = TableTypeEnum.DocsTable, FieldName = fieldName, Columns = columns };
            List<Item> dashboardRowToItems = new List<Item>();

            // One row per parent DocID; a repeated DocID reuses the existing row, so its counts
            // accumulate across items.
            Dictionary<long, DocsTableItem> docsTable = new Dictionary<long, DocsTableItem>();

            foreach (Item item in gridItems)
            {
                // Guards against adding an item to the grid list once for each matching parent. An
                // item with two type 2 parents counts in both rows but appears in GridData once.
                bool itemAdded = false;
                if (item.ParentItems != null && item.ParentItems.Count > 0)
                {
                    foreach (ParentItem parentItem in item.ParentItems)
                    {
                        // Parents of any other DocType are ignored. An item with no type 2 parent
                        // contributes to no row and is left out of GridData.
                        if (parentItem.DocType == 2)
                        {
                            if (!itemAdded)
                            {
                                itemAdded = true;
                                dashboardRowToItems.Add(item);
                            }
                            // The custom field value is read from the parent's own Fields, keyed
                            // by the field id as text. A missing key leaves it null, and an empty
                            // value is stored as null in the new row.
                            string fieldValue = null;
                            if (parentItem.Fields != null && parentItem.Fields.ContainsKey(fieldID.ToString()))
                                fieldValue = parentItem.Fields[fieldID.ToString()].Value;
                            // CustomField and Name are fixed from the first parent occurrence that
                            // creates the row. Later items under the same DocID do not update
                            // them.
                            if (!docsTable.ContainsKey(parentItem.DocID))
                                docsTable.Add(parentItem.DocID, new DocsTableItem
                                {
                                    Name = parentItem.Subject,
                                    CloseHigh = 0,
                                    CloseItems = 0,
                                    CloseLow = 0,
                                    CloseMeduim = 0,
                                    CustomField = (fieldValue == "" ? null : fieldValue),
                                    DocID = parentItem.DocID,
                                    High = 0,
                                    Items = 0,
                                    LateHighInProgress = 0,
                                    LateHighNew = 0,
                                    LateItems = 0,
                                    LateLowInProgress = 0,
                                    LateLowNew =0 ,
                                    LateMeduimInProgress = 0,
                                    LateMeduimNew = 0,
                                    Low = 0,
                                    Meduim = 0,
                                    OnTimeHigh = 0,
                                    OnTimeItems = 0,
                                    OnTimeLow = 0,
                                    OnTimeMeduim = 0
                                });
                            // Items counts every item under this parent, even when its priority is
                            // not Low, Medium or High. In that case High, Meduim and Low can sum
                            // to less than Items.
                            docsTable[parentItem.DocID].Items++;
                            // Each item lands in exactly one of CloseItems, LateItems or
                            // OnTimeItems. So for a row, CloseItems + LateItems + OnTimeItems
                            // equals Items.
                            switch (item.OnTimeStatus)
                            {
                                case ItemOnTimeStatus.Close:
                                    docsTable[parentItem.DocID].CloseItems++;
                                    switch (item.Priority)
                                    {
                                        case ItemPriority.Low:
                                            docsTable[parentItem.DocID].Low++;
                                            docsTable[parentItem.DocID].CloseLow++;
                                            break;
                                        case ItemPriority.Medium:
                                            docsTable[parentItem.DocID].Meduim++;
                                            docsTable[parentItem.DocID].CloseMeduim++;
                                            break;
                                        case ItemPriority.High:
                                            docsTable[parentItem.DocID].High++;
                                            docsTable[parentItem.DocID].CloseHigh++;
                                            break;
                                    }
                                    break;
                                // For example, a Late, High, InProgress item adds 1 to Items,
                                // LateItems, High and LateHighInProgress.
                                case ItemOnTimeStatus.Late:
                                    docsTable[parentItem.DocID].LateItems++;
                                    switch (item.Priority)
                                    {
                                        case ItemPriority.Low:
                                            docsTable[parentItem.DocID].Low++;
                                            // Late items whose status is neither New nor
                                            // InProgress still raise LateItems and the priority
                                            // total, but no New or InProgress sub-counter.
                                            if (item.Status == ItemStatus.New)
                                                docsTable[parentItem.DocID].LateLowNew++;
                                            else if (item.Status == ItemStatus.InProgress)
                                                docsTable[parentItem.DocID].LateLowInProgress++;
                                            break;
                                        case ItemPriority.Medium:
                                            docsTable[parentItem.DocID].Meduim++;
                                            if (item.Status == ItemStatus.New)
                                                docsTable[parentItem.DocID].LateMeduimNew++;
                                            else if (item.Status == ItemStatus.InProgress)
                                                docsTable[parentItem.DocID].LateMeduimInProgress++;
                                            break;
                                        case ItemPriority.High:
                                            docsTable[parentItem.DocID].High++;
                                            if (item.Status == ItemStatus.New)
                                                docsTable[parentItem.DocID].LateHighNew++;
                                            else if (item.Status == ItemStatus.InProgress)
                                                docsTable[parentItem.DocID].LateHighInProgress++;
                                            break;
                                    }
                                    break;
                                // Every status other than Close and Late is counted as on time
                                // here.
                                default:
                                    docsTable[parentItem.DocID].OnTimeItems++;
                                    switch (item.Priority)
                                    {
                                        case ItemPriority.Low:
                                            docsTable[parentItem.DocID].Low++;
                                            docsTable[parentItem.DocID].OnTimeLow++;
                                            break;
                                        case ItemPriority.Medium:
                                            docsTable[parentItem.DocID].Meduim++;
                                            docsTable[parentItem.DocID].OnTimeMeduim++;
                                            break;
                                        case ItemPriority.High:
                                            docsTable[parentItem.DocID].High++;
                                            docsTable[parentItem.DocID].OnTimeHigh++;
                                            break;
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            // The dictionary values become the table rows, exposed as TableItemBase; the keys are
            // only used for grouping.
            List<KeyValuePair<long, DocsTableItem>> tableList = docsTable.ToList();

            res.Table = tableList.ConvertAll(x => (TableItemBase)x.Value);
            // Only items matched to at least one type 2 parent are shown in the grid, in the order
            // they appeared in gridItems.
            res.GridData = dashboardRowToItems;
            // The exit log lists the DocIDs of the rows produced.
            Log.Debug("Exiting GetItemsByItemsTables itemIDs: " + string.Join(", ", tableList.Select(x => x.Value.DocID).ToArray()));
            return res;
        }

        /// <summary>
        /// Returns a StructureTable with one row per distinct custom field value across all grid
        /// items. Unlike the parent grouping, every item falls into exactly one row, and the whole
        /// input list is returned as GridData.
        /// </summary>
        public ABTable GetItemsByCustomFieldTables(long delegateID, List<Item> gridItems, ViewItem view, SettingsTableItem settingsTableItem = null)
        {
            Log.Debug("Entering GetItemsByCustomFielTables");
            long fieldID = 0;
            string fieldName = "";
            // Without settings, fieldID stays 0 and FieldName is empty, and the lookup below is
            // made with field id 0.
            if (settingsTableItem != null)
            {
                fieldID = settingsTableItem.FieldID;
                fieldName = settingsTableItem.FieldName;
            }
            // Same counters as the parent table but without Name, since these rows are identified
            // only by the custom field value.
            List<string> columns = new List<string>
                                       {
                                           "CustomField", "Items", "High", "Meduim", "Low", "CloseItems", "CloseHigh", "CloseMeduim",
                                           "CloseLow", "LateItems", "LateHighNew","LateMeduimNew","LateLowNew","LateHighInProgress","LateMeduimInProgress","LateLowInProgress",
                                           "OnTimeItems", "OnTimeHigh", "OnTimeMeduim", "OnTimeLow"
                                       };
            // GridData is the unfiltered input, because every item is counted in some row.
            ABTable res = new ABTable
                              {
                                  Type = TableTypeEnum.StructureTable,
                                  FieldName = fieldName,
                                  Columns = columns,
                                  GridData = gridItems
                              };

            // Keyed by the field value text, so items with identical values share a row.
            Dictionary<string, DocsTableItem> docsTable = new Dictionary<string, DocsTableItem>();

            foreach (Item item in gridItems)
            {
                // The value is resolved through the item for the given delegate, with the "he-IL"
                // culture passed as the last argument.
                string fieldValue = item.GetCustomFieldValue(fieldID, delegateID, false, null, "he-IL");
                // Null and empty values are merged into one bucket keyed by "". That row's
                // CustomField is set to null.
                if (fieldValue == null)
                    fieldValue = "";
                // DocID is a running number: docsTable.Count is read before Add, so the first new
                // value gets 1, the second 2, and so on in order of first appearance.
                if (!docsTable.ContainsKey(fieldValue))
                    docsTable.Add(fieldValue, new DocsTableItem
                    {
                        CloseHigh = 0,
                        CloseItems = 0,
                        CloseLow = 0,
                        CloseMeduim = 0,
                        CustomField = (fieldValue == "" ? null : fieldValue),
                        DocID = docsTable.Count + 1,
                        High = 0,
                        Items = 0,
                        LateHighInProgress = 0,
                        LateHighNew = 0,
                        LateItems = 0,
                        LateLowInProgress = 0,
                        LateLowNew = 0,
                        LateMeduimInProgress = 0,
                        LateMeduimNew = 0,
                        Low = 0,
                        Meduim = 0,
                        OnTimeHigh = 0,
                        OnTimeItems = 0,
                        OnTimeLow = 0,
                        OnTimeMeduim = 0
                    });
                // As in the parent table, Items includes items with a priority outside Low, Medium
                // and High. CloseItems + LateItems + OnTimeItems always equals Items.
                docsTable[fieldValue].Items++;
                // Close and Late get their own counters; every other on-time status falls into the
                // default on-time bucket.
                switch (item.OnTimeStatus)
                {
                    case ItemOnTimeStatus.Close:
                        docsTable[fieldValue].CloseItems++;
                        switch (item.Priority)
                        {
                            case ItemPriority.Low:
                                docsTable[fieldValue].Low++;
                                docsTable[fieldValue].CloseLow++;
                                break;
                            case ItemPriority.Medium:
                                docsTable[fieldValue].Meduim++;
                                docsTable[fieldValue].CloseMeduim++;
                                break;
                            case ItemPriority.High:
                                docsTable[fieldValue].High++;
                                docsTable[fieldValue].CloseHigh++;
                                break;
                        }
                        break;
                    // For example, a Late, Low, New item adds 1 to Items, LateItems, Low and
                    // LateLowNew in its field value's row.
                    case ItemOnTimeStatus.Late:
                        docsTable[fieldValue].LateItems++;
                        switch (item.Priority)
                        {
                            case ItemPriority.Low:
                                docsTable[fieldValue].Low++;
                                // A late item with a status other than New or InProgress raises
                                // only LateItems and its priority total.
                                if (item.Status == ItemStatus.New)
                                    docsTable[fieldValue].LateLowNew++;
                                else if (item.Status == ItemStatus.InProgress)
                                    docsTable[fieldValue].LateLowInProgress++;
                                break;
                            case ItemPriority.Medium:
                                docsTable[fieldValue].Meduim++;
                                if (item.Status == ItemStatus.New)
                                    docsTable[fieldValue].LateMeduimNew++;
                                else if (item.Status == ItemStatus.InProgress)
                                    docsTable[fieldValue].LateMeduimInProgress++;
                                break;
                            case ItemPriority.High:
                                docsTable[fieldValue].High++;
                                if (item.Status == ItemStatus.New)
                                    docsTable[fieldValue].LateHighNew++;
                                else if (item.Status == ItemStatus.InProgress)
                                    docsTable[fieldValue].LateHighInProgress++;
                                break;
                        }
                        break;
                    // Any status other than Close or Late, including unexpected ones, is treated
                    // as on time.
                    default:
                        docsTable[fieldValue].OnTimeItems++;
                        switch (item.Priority)
                        {
                            case ItemPriority.Low:
                                docsTable[fieldValue].Low++;
                                docsTable[fieldValue].OnTimeLow++;
                                break;
                            case ItemPriority.Medium:
                                docsTable[fieldValue].Meduim++;
                                docsTable[fieldValue].OnTimeMeduim++;
                                break;
                            case ItemPriority.High:
                                docsTable[fieldValue].High++;
                                docsTable[fieldValue].OnTimeHigh++;
                                break;
                        }
                        break;
                }
            }
            // One row per distinct field value; the string keys themselves are dropped after this.
            List<KeyValuePair<string, DocsTableItem>> tableList = docsTable.ToList();

            // Rows are exposed as TableItemBase, the same shape as the parent table.
            res.Table = tableList.ConvertAll(x => (TableItemBase)x.Value);
            // The exit log lists each row's CustomField. The blank bucket shows as an empty entry
            // because its CustomField is null.
            Log.Debug("Exiting GetItemsByCustomFielTables itemIDs: " + string.Join(", ", tableList.Select(x => x.Value.CustomField).ToArray()));
            return res;
        }

    }
}
