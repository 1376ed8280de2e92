/*
 * Builds the summary tables a dashboard shows, each an ABTable with a type and a fixed column
 * list. The managers table comes from the database: a SQL text from GridLogic is run with Dapper
 * against the current database and, when archiving is on, once more against the archive database,
 * with the rows of both appended together. The template and parent-document tables are instead
 * counted in memory from a list of grid items the caller has already loaded. Both of those put
 * every counted item into Items and into exactly one of LateItems (OnTimeStatus -1), CloseItems
 * (8) or OnTimeItems (any other value), so Items always equals the sum of the other three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Dapper;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Server.Common.Resources;
using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Resources;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {
        /// <summary>
        /// Returns a Managers table. Rows are loaded only when showItems is false; otherwise no
        /// query runs and the table comes back with only its type and columns set.
        /// </summary>
        private ABTable GetItemsByManagersTables(long principalID, long delegateID, long solutionID, QueryItem queryItem, bool showItems, long groupID, SettingsTableItem settingsTableItem, long statisticID = -1, long viewID = -1, ModuleTypeEnum dashboardType = ModuleTypeEnum.None, bool isTreeView = false, List<long> DocIDs = null, bool allCards = false)
        {
            if (queryItem != null && queryItem.DateRange != null)
            {
                // RecalcDates runs before the dates are logged and bound, so the query sees the
                // recalculated StartDate and EndDate.
                queryItem.DateRange.RecalcDates();
            }
            Log.Debug("Entering GetItemsByManagersTables parameters are: principalID: " + principalID + ", delegateID: " + delegateID + ", solutionID: " + solutionID + ", startDate: " + queryItem.DateRange.StartDate + ", endDate: " +
                queryItem.DateRange.EndDate + ", statusIDs: " + queryItem.StringStatuses + ", groupID: " + groupID);
            // The two caption strings reach the SQL only as the @Items and @Total parameter
            // values.
            var queryManagerDashBoardItems = WebCaptions.ManagersDashboardItems;
            var queryManagerDashBoardTotal = WebCaptions.ManagersDashboardTotal;
            SqlConnection objConn = GetConn();
            // This one parameter set is bound to both the live query and the archive query below.
            var parameters = new DynamicParameters();
            parameters.Add("@PrincipalID", principalID, DbType.Int32, ParameterDirection.Input);
            parameters.Add("@DelegateID", delegateID, DbType.Int32, ParameterDirection.Input);
            parameters.Add("@Total", queryManagerDashBoardTotal, DbType.String, ParameterDirection.Input);
            parameters.Add("@Items", queryManagerDashBoardItems, DbType.String, ParameterDirection.Input);
            parameters.Add("@SolutionID", solutionID, DbType.Int32, ParameterDirection.Input);
            parameters.Add("@StartDate", queryItem.DateRange.StartDate, DbType.DateTime, ParameterDirection.Input);
            parameters.Add("@EndDate", queryItem.DateRange.EndDate, DbType.DateTime, ParameterDirection.Input);
            parameters.Add("@DateField", queryItem.DateRange.DateField, DbType.String, ParameterDirection.Input);
            parameters.Add("@StatusIDs", queryItem.StringStatuses, DbType.String, ParameterDirection.Input);
            parameters.Add("@UserRole", queryItem.StringUserRoles, DbType.String, ParameterDirection.Input);
            // ShowArchived and DocType are enums and are sent as their integer values.
            parameters.Add("@ShowArchived", (int)queryItem.ShowArchived, DbType.Int32, ParameterDirection.Input);
            parameters.Add("@TemplateID", queryItem.StringTypes, DbType.String, ParameterDirection.Input);
            parameters.Add("@DocType", (int)queryItem.DocType, DbType.Int32, ParameterDirection.Input);
            ABTable table = new ABTable { Type = TableTypeEnum.Managers, Columns = new List<string> { "Name", "Items", "CloseItems", "LateItems", "OnTimeItems" } };
            if (!showItems)
            {
                // all cards: the employees of every level under the delegate (ABManagerEmployeeRelations), not only the direct ones
                string query = SelraNia.Server.Logic.GridLogic.Modal.GetManagersDataQuery(queryItem, isTreeView || allCards, DocIDs);
                // Dapper maps each result row to a UsersTableItem by column name; buffered is
                // true, so all rows are read before ToList.
                List<UsersTableItem> resulttable = objConn.Query<UsersTableItem>(query, parameters, null, true, null, CommandType.Text).ToList();
                table.Table = resulttable.ConvertAll(x => (TableItemBase)x);

                // ArchiveEnabled defaults to false, so without that setting the archive query is
                // skipped.
                bool Archive = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);
                if (Archive && queryItem.ShowArchived != ArchiveEnum.None)
                {
                    string ArchiveDatabaseName = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");
                    // An empty or whitespace archive name skips the second query even when
                    // archiving is enabled.
                    if (!string.IsNullOrWhiteSpace(ArchiveDatabaseName))
                    {
                        // ArchiveDB is set on the caller's queryItem and stays set after this
                        // method returns; the query is then regenerated from it.
                        queryItem.ArchiveDB = ArchiveDatabaseName + ".";
                        query = SelraNia.Server.Logic.GridLogic.Modal.GetManagersDataQuery(queryItem, isTreeView || allCards, DocIDs);
                        List<UsersTableItem> resulttableArchive = objConn.Query<UsersTableItem>(query, parameters, null, true, null, CommandType.Text).ToList();
                        // Archive rows are appended after the live rows with no merging, so a
                        // manager returned by both queries gives two rows.
                        table.Table.AddRange(resulttableArchive.ConvertAll(x => (TableItemBase)x));
                    }
                }
            }
            Log.Debug("Exiting GetItemsByManagersTables parameters are: principalID: " + principalID + ", delegateID: " + delegateID + ", itemIDs: " + string.Join(", ", table.Table.Select(x => x.Name).ToArray()));
            return table;
        }

        /// <summary>
        /// Groups the already loaded grid items by template ID, one row per distinct ID, and keeps
        /// the full input list as GridData.
        /// </summary>
        public ABTable GetItemsByTemplateTables(long delegateID, List<SelraNia.Shared.Web.Common.Entities.Item> gridItems, ViewItem view, SettingsTableItem settingsTableItem = null)
        {
            Log.Debug("Entering GetItemsByTemplateTables");

            ABTable result = new ABTable { Type = TableTypeEnum.Templates, Columns = new List<string> { "Name", "Items", "CloseItems", "LateItems", "OnTimeItems" }, GridData = gridItems };
            Dictionary<long, SelraNia.Shared.Web.Common.Entities.Tables.TypesTableItem> dic = new Dictionary<long, SelraNia.Shared.Web.Common.Entities.Tables.TypesTableItem>();
            foreach (var item in gridItems)
            {
                // The first item seen for a template ID decides the row name; later items with the
                // same ID only add to its counts.
                if (!dic.ContainsKey(item.Template.ID))
                {
                    string name;
                    // IDs of zero or below have no template name, so the row is named Meeting when
                    // the first such item has DocType 2 and Task otherwise; every later item with
                    // that ID lands in the same row whatever its DocType.
                    if (item.Template.ID > 0)
                    {
                        name = item.Template.Name;
                    }
                    else
                    {
                        name = item.DocType == 2 ? Strings.Meeting : Strings.Task;
                    }
                    dic.Add(item.Template.ID, new SelraNia.Shared.Web.Common.Entities.Tables.TypesTableItem
                    {
                        TemplateID = item.Template.ID,
                        Name = name,
                        Items = 0,
                        CloseItems = 0,
                        LateItems = 0,
                        OnTimeItems = 0
                    });
                }
                // The row is cast to TableItemBase below, so it is a class; editing value updates
                // the entry stored in the dictionary.
                SelraNia.Shared.Web.Common.Entities.Tables.TypesTableItem value = dic[item.Template.ID];
                value.Items = value.Items + 1;
                // For three items of template 5 with OnTimeStatus -1, 8 and 0, the row ends with
                // Items 3, LateItems 1, CloseItems 1 and OnTimeItems 1.
                switch (item.OnTimeStatus)
                {
                    case -1:
                        value = dic[item.Template.ID];
                        value.LateItems = value.LateItems + 1;
                        break;
                    case 8:
                        value = dic[item.Template.ID];
                        value.CloseItems = value.CloseItems + 1;
                        break;
                    default:
                        value = dic[item.Template.ID];
                        value.OnTimeItems = value.OnTimeItems + 1;
                        break;
                }
            }

            // Rows come out in the dictionary's enumeration order; no sorting is applied.
            result.Table = dic.ToList().ConvertAll(x => (TableItemBase)x.Value);
            Log.Debug("Exiting GetItemsByTemplateTables itemIDs: " + string.Join(", ", result.Table.Select(x => x.Name).ToArray()));
            return result;
        }

        /// <summary>
        /// Groups items under each parent whose DocType is 2, one row per parent DocID, with an
        /// extra CustomField column read from that parent.
        /// </summary>
        public ABTable GetItemsByDocsTables(long delegateID, List<SelraNia.Shared.Web.Common.Entities.Item> gridItems, ViewItem view, SettingsTableItem settingsTableItem = null)
        {
            Log.Debug("Entering GetItemsByDocsTables");

            long fieldID = 0;
            string fieldName = "";
            // Without settings the field ID is 0 and the column header is empty, so the field
            // lookup uses the key "0".
            if (settingsTableItem != null)
            {
                fieldID = settingsTableItem.FieldID;
                fieldName = settingsTableItem.FieldName;
            }

            List<string> columns = new List<string>();
            columns.Add("Name");
            columns.Add("CustomField");
            columns.Add("Items");
            columns.Add("CloseItems");
            columns.Add("LateItems");
            columns.Add("OnTimeItems");

            ABTable result = new ABTable { Type = TableTypeEnum.SubDocs, FieldName = fieldName, Columns = columns };
            List<SelraNia.Shared.Web.Common.Entities.Item> itemsLine = new List<SelraNia.Shared.Web.Common.Entities.Item>();
            Dictionary<long, SelraNia.Shared.Web.Common.Entities.Tables.DocsTableItem> dic = new Dictionary<long, SelraNia.Shared.Web.Common.Entities.Tables.DocsTableItem>();
            foreach (var item in gridItems)
            {
                bool itemAdd = false;
                // An item with no parents, or with no parent of DocType 2, appears neither in the
                // rows nor in GridData.
                if (item.ParentItems != null && item.ParentItems.Count > 0)
                {
                    foreach (var parentItem in item.ParentItems)
                    {
                        if (parentItem.DocType == 2)
                        {
                            // itemAdd keeps an item in GridData once even when it has several
                            // DocType 2 parents, while it still counts in each parent's row; an
                            // item under parents 10 and 11 adds 1 to Items in both rows but only
                            // one entry to itemsLine.
                            if (!itemAdd)
                            {
                                itemAdd = true;
                                itemsLine.Add(item);
                            }
                            string fieldValue = null;
                            // Fields is keyed by the field ID as a string; a missing key or a null
                            // Fields leaves fieldValue null.
                            if (parentItem.Fields != null && parentItem.Fields.ContainsKey(fieldID.ToString()))
                            {
                                fieldValue = parentItem.Fields[fieldID.ToString()].Value;
                            }

                            // The row's Name and CustomField come from the first occurrence of
                            // that DocID, and an empty field value is stored as null.
                            if (!dic.ContainsKey(parentItem.DocID))
                            {
                                dic.Add(parentItem.DocID, new DocsTableItem
                                {
                                    DocID = parentItem.DocID,
                                    Name = parentItem.Subject,
                                    CustomField = fieldValue == "" ? null : fieldValue,
                                    Items = 0,
                                    CloseItems = 0,
                                    LateItems = 0,
                                    OnTimeItems = 0
                                });
                            }
                            SelraNia.Shared.Web.Common.Entities.Tables.DocsTableItem value = dic[parentItem.DocID];
                            value.Items = value.Items + 1;
                            // Counting uses the child item's OnTimeStatus, not the parent's, with
                            // the same -1, 8 and other split as the template table.
                            switch (item.OnTimeStatus)
                            {
                                case -1:
                                    value = dic[parentItem.DocID];
                                    value.LateItems = value.LateItems + 1;
                                    break;
                                case 8:
                                    value = dic[parentItem.DocID];
                                    value.CloseItems = value.CloseItems + 1;
                                    break;
                                default:
                                    value = dic[parentItem.DocID];
                                    value.OnTimeItems = value.OnTimeItems + 1;
                                    break;
                            }
                        }
                    }
                }
            }

            var t1 = dic.ToList();
            result.Table = t1.ConvertAll(x => (TableItemBase)x.Value);
            // GridData holds only the items that counted in at least one row, in their input
            // order.
            result.GridData = itemsLine;
            Log.Debug("Exiting GetItemsByDocsTables itemIDs: " + string.Join(", ", t1.Select(x => x.Value.DocID).ToArray()));
            return result;
        }
    }
}
