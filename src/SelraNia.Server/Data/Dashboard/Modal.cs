/*
 * Builds dashboard table data: per-user item counts by on-time status, a managers grid loaded by
 * SQL and optionally merged with an archive database, and loaders that add a column to a view
 * before fetching grid data. GetItemsByUsersTables tallies items that were already fetched into
 * one row per TO user, and per CC user when the view's roles include CC.
 * GetGridItemsByManagersTables gets its columns from GetColumnsByStatisticIDorViewID, runs the
 * managers query on live data and, when configured, runs it again against the archive. The
 * docs-table loader keeps meeting items and, only when meeting documents are present, fetches
 * further items through GetSubItemsForTable using those documents' DocIDs. GetDocIDNames maps
 * document IDs to their subjects.
 */
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Tables;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {
        /// <summary>
        /// Tallies the given items per user. The result holds the items themselves as GridData and
        /// one UsersTableItem per user as Table. Each Items increment is paired with exactly one of
        /// LateItems, CloseItems or OnTimeItems, so Items always equals the sum of the other three.
        /// </summary>
        public ABTable GetItemsByUsersTables(long delegateID, List<Item> gridItems, Shared.Web.Common.Entities.Views.ViewItem view, SettingsTableItem settingsTableItem = null)
        {
            Log.Debug("Entering GetItemsByUsersTables");
            ABTable abTable = new ABTable
            {
                Type = Shared.Web.Common.Entities.Enums.TableTypeEnum.Grid,
                Columns = new List<string> { "Name", "Items", "CloseItems", "LateItems", "OnTimeItems" },
                GridData = gridItems
            };


            // CC users are counted only when the view's query roles contain "CC"; otherwise only
            // TO users are counted.
            bool ccByUser = view.Query.UserRoles.Contains("CC");

            // Keyed by user ID, so a user who appears on many items builds up one row.
            Dictionary<long, UsersTableItem> usersTables = new Dictionary<long, UsersTableItem>();
            List<long> usersIdsDistnictFromTO = new List<long>();
            foreach (Item meeting in gridItems)
            {
                // Reset for each item so the CC check below compares only against this item's TO
                // list; an item with no TO leaves it empty, and then every CC user on that item is
                // counted.
                usersIdsDistnictFromTO = new List<long>();
                if (meeting.TO != null)
                {
                    usersIdsDistnictFromTO = meeting.TO.Select(x => x.ID).ToList();
                    foreach (IDNameItemWithStatus user in meeting.TO)
                    {
                        if (!usersTables.ContainsKey(user.ID))
                        {
                            // The first time a user is seen, a zeroed row is created with the name
                            // taken from that item.
                            usersTables.Add(user.ID, new UsersTableItem() { UserID = user.ID, Name = user.Name, Items = 0, CloseItems = 0, LateItems = 0, OnTimeItems = 0 });
                        }

                        //add count item for OnTimeStatus TO
                        usersTables[user.ID].Items++;
                        // Status -1 counts as late, 8 as closed, and any other value as on time.
                        // Example: an item with OnTimeStatus 3 adds 1 to Items and 1 to
                        // OnTimeItems for each of its TO users.
                        switch (meeting.OnTimeStatus)
                        {
                            case -1:
                                usersTables[user.ID].LateItems++;
                                break;
                            case 8:
                                usersTables[user.ID].CloseItems++;
                                break;
                            default:
                                usersTables[user.ID].OnTimeItems++;
                                break;
                        }
                    }
                }

                //add count items only for users by CCs
                if (ccByUser)
                {
                    if (meeting.CC != null && meeting.CC.Count > 0)
                    {
                        foreach (IDNameItem user in meeting.CC)
                        {
                            // A user on both TO and CC of the same item is skipped here, so that
                            // item counts once for them. Example: TO = [A, B], CC = [B, C], status
                            // -1 with the CC role on: A, B and C each get Items 1 and LateItems 1,
                            // and B is not counted twice.
                            if (!usersIdsDistnictFromTO.Contains(user.ID))
                            {
                                if (!usersTables.ContainsKey(user.ID))
                                {
                                    usersTables.Add(user.ID, new UsersTableItem() { UserID = user.ID, Name = user.Name, Items = 0, CloseItems = 0, LateItems = 0, OnTimeItems = 0 });
                                }

                                //add count item for OnTimeStatus CC
                                usersTables[user.ID].Items++;
                                switch (meeting.OnTimeStatus)
                                {
                                    case -1:
                                        usersTables[user.ID].LateItems++;
                                        break;
                                    case 8:
                                        usersTables[user.ID].CloseItems++;
                                        break;
                                    default:
                                        usersTables[user.ID].OnTimeItems++;
                                        break;
                                }
                            }
                        }
                    }
                }
            }

            // Each dictionary value becomes a TableItemBase row; the keys can be dropped because
            // each row keeps its own UserID.
            abTable.Table = usersTables.ToList().ConvertAll(x => x.Value as TableItemBase);
            Log.Debug("Exiting GetItemsByUsersTables itemIDs: " + string.Join(", ", abTable.Table.Select(x => x.Name).ToArray()));

            return abTable;
        }

        /// <summary>
        /// Builds the managers grid table. Only Columns and, when showItems is true, GridData are
        /// set here; GridData holds the live query results followed by any archive results. When
        /// the archive branch runs, queryItem.ArchiveDB is set on the caller's object and stays set
        /// after the method returns.
        /// </summary>
        public ABTable GetGridItemsByManagersTables(long principalID, long delegateID, long solutionID, Shared.Web.Common.Entities.Views.QueryItem queryItem, bool showItems, SettingsTableItem settingsTableItem = null, long statisticID = -1, long viewID = -1)
        {
            Log.Debug("Entering GetGridItemsByManagersTables parameters are: principalID: " + principalID
                + ", delegateID: " + delegateID
                + ", solutionID: " + solutionID
                + ", startDate: " + queryItem.DateRange.StartDate
                + ", endDate: " + queryItem.DateRange.EndDate
                + ", statusIDs: " + queryItem.StringStatuses
                + ", showItems: " + showItems);

            //taks all items per manager....
            var conn = GetConn();

            // The same parameter set is bound to both the live and the archive query, so the two
            // runs differ only in their query text.
            var param = new Dapper.DynamicParameters();
            param.Add("@PrincipalID", principalID, System.Data.DbType.Int32, System.Data.ParameterDirection.Input);
            param.Add("@DelegateID", delegateID, System.Data.DbType.Int32, System.Data.ParameterDirection.Input);
            param.Add("@SolutionID", solutionID, System.Data.DbType.Int32, System.Data.ParameterDirection.Input);
            param.Add("@StartDate", queryItem.DateRange.StartDate, System.Data.DbType.DateTime, System.Data.ParameterDirection.Input);
            param.Add("@EndDate", queryItem.DateRange.EndDate, System.Data.DbType.DateTime, System.Data.ParameterDirection.Input);
            param.Add("@DateField", queryItem.DateRange.DateField, System.Data.DbType.String, System.Data.ParameterDirection.Input);
            param.Add("@StatusIDs", queryItem.StringStatuses, System.Data.DbType.String, System.Data.ParameterDirection.Input);
            param.Add("@ShowItems", showItems, System.Data.DbType.Boolean, System.Data.ParameterDirection.Input);
            param.Add("@UserRole", queryItem.StringUserRoles, System.Data.DbType.String, System.Data.ParameterDirection.Input);
            param.Add("@ShowArchived", queryItem.ShowArchived, System.Data.DbType.Boolean, System.Data.ParameterDirection.Input);
            // The DocType enum is sent as its integer value.
            param.Add("@DocType", (int)queryItem.DocType, System.Data.DbType.Int32, System.Data.ParameterDirection.Input);
            param.Add("@TemplateID", queryItem.StringTypes, System.Data.DbType.String, System.Data.ParameterDirection.Input);

            //Managers with items table
            ABTable managersTable = new ABTable
            {
                Type = Shared.Web.Common.Entities.Enums.TableTypeEnum.Grid,
                Columns = new List<string> { "Name", "Items", "CloseItems", "LateItems", "OnTimeItems" }
            };

            //Managers item grid
            if (showItems)
            {
                Shared.Web.Common.Entities.Views.ViewItem viewItem = GetColumnsByStatisticIDorViewID(delegateID, statisticID, viewID);

                // Filter values travel in param, while the query text is generated from queryItem,
                // so the text has to be generated again after queryItem changes.
                string query = Server.Logic.GridLogic.Modal.GetManagersItemsDataQuery(queryItem);
                // Dapper call with no transaction, buffered = true so all rows are loaded before
                // ToList, default timeout, and plain text command type.
                List<ABTableItem> abtableItems = conn.Query<ABTableItem>(query, param,
                    null, true, null, System.Data.CommandType.Text).ToList();
                abtableItems.ForEach(d => d.ParseUsers());
                // GetItemsWithFields maps the parsed rows onto the view's columns; ConvertAll
                // casts each one to Item into a new list that becomes GridData.
                managersTable.GridData = Server.Logic.GridLogic.Modal.GetItemsWithFields(null,
                    principalID, delegateID, viewItem.Columns, "", null, false, abtableItems, -1).ConvertAll(i => i as Item);

                // Archive rows are read only when the ArchiveEnabled server setting is true (it
                // defaults to false) and the query asks for archived data, meaning ShowArchived is
                // not None.
                bool archiveEnabled = SettingsModal.Modal.GetServerSettings<bool>("ArchiveEnabled", false);
                if (archiveEnabled && queryItem.ShowArchived != Shared.Web.Common.Entities.Enums.ArchiveEnum.None)
                {
                    // A blank archive database name skips the archive read even when archiving is
                    // enabled.
                    string archiveDbName = SettingsModal.Modal.GetServerSettings<string>("ArchiveDatabaseName", "");
                    if (!string.IsNullOrWhiteSpace(archiveDbName))
                    {
                        // The name plus a dot is stored on queryItem before the query text is
                        // built again from it, so the second run uses a different text with the
                        // same parameters.
                        queryItem.ArchiveDB = archiveDbName + ".";
                        query = Server.Logic.GridLogic.Modal.GetManagersItemsDataQuery(queryItem);
                        List<ABTableItem> archivedABTableItems = conn.Query<ABTableItem>(query, param,
                            null, true, null, System.Data.CommandType.Text).ToList();
                        archivedABTableItems.ForEach(d => d.ParseUsers());
                        List<Item> archivedGridItems = Server.Logic.GridLogic.Modal.GetItemsWithFields(null,
                            principalID, delegateID, viewItem.Columns, "", null, false, archivedABTableItems, -1);
                        // Archived items are appended after the live ones; nothing here removes
                        // items that appear in both.
                        managersTable.GridData.AddRange(archivedGridItems);
                    }
                }
            }

            Log.Debug("Exiting GetGridItemsByManagersTables parameters are: principalID: " + principalID
                  + ", delegateID: " + delegateID
                  + ", itemIDs: " + string.Join(", ", managersTable.Table.Select(x => x.Name).ToArray()));

            return managersTable;
        }

        /// <summary>
        /// Picks the view whose columns drive the grid. A positive statisticID takes priority over
        /// viewID and loads the statistic's own view. Otherwise a positive viewID loads that view
        /// directly. If neither ID is positive, or the statistic is not found, null is returned.
        /// Example: statisticID -1 and viewID 12 loads view 12.
        /// </summary>
        private Shared.Web.Common.Entities.Views.ViewItem GetColumnsByStatisticIDorViewID(long delegateID, long statisticID, long viewID)
        {
            Shared.Web.Common.Entities.Views.ViewItem view = null;

            if (statisticID > 0)
            {
                Statistic statistic = DashboardModal.Modal.GetStatistic(delegateID, statisticID, false);
                if (statistic != null)
                {
                    view = GetView(delegateID, statistic.ViewID, false);

                    // For a Series statistic, the series field must be among the view's columns; a
                    // Field column is added for it only if it is missing.
                    if (statistic.StatisticType == Shared.Web.Common.Entities.Enums.StatisticTypeEnum.Series
                        && !string.IsNullOrEmpty(statistic.SeriesField))
                    {
                        long seriesFieldID = -1;
                        // A SeriesField that does not parse as a number leaves the columns
                        // unchanged.
                        if (long.TryParse(statistic.SeriesField, out seriesFieldID))
                        {
                            // A match needs both the field ID and the Field column type, so a
                            // column of another type with the same ID does not stop the add.
                            if (view.Columns.Where(c => c.FieldID == seriesFieldID && c.Type == Shared.Web.Common.Entities.Enums.ColumnEnum.Field).ToList().Count == 0)
                            {
                                // The column's entity ID, name and data type come from FieldCache
                                // for that ID.
                                SelraNia.Common.Entities.Field field = SelraNia.Common.Entities.FieldCache.GetField(seriesFieldID);
                                view.Columns.Add(new Shared.Web.Common.Entities.Views.ColumnItem
                                {
                                    FieldID = field.EntityID,
                                    Name = field.Name,
                                    Type = Shared.Web.Common.Entities.Enums.ColumnEnum.Field,
                                    DataType = (int)field.DataType,
                                    Width = 0
                                });
                            }
                        }
                    }
                }
            }
            else if (viewID > 0)
            {
                view = GetView(delegateID, viewID, false);
            }

            return view;
        }

        /// <summary>
        /// When settingsTableItem is given with a positive FieldID and the view has a column list,
        /// a Field column for that field is added if absent, so it is part of the view passed to
        /// GetGridData. The view is changed in place, so the caller's viewItem keeps the added
        /// column.
        /// </summary>
        private List<Item> GetItemsForTableByCustomFieldTables(long principalID, long delegateID, Shared.Web.Common.Entities.Views.ViewItem viewItem, long solutionID, bool dispachMode, long groupID, long statisticID, SettingsTableItem settingsTableItem = null)
        {
            if (settingsTableItem != null)
            {
                if (settingsTableItem.FieldID > 0 && viewItem != null && viewItem.Columns != null)
                {
                    //add column for custom field id in view
                    Shared.Web.Common.Entities.Views.ColumnItem column = viewItem.Columns.Find(c => c.FieldID == settingsTableItem.FieldID && c.Type == Shared.Web.Common.Entities.Enums.ColumnEnum.Field);
                    if (column == null)
                    {
                        viewItem.Columns.Add(new Shared.Web.Common.Entities.Views.ColumnItem
                        {
                            Type = Shared.Web.Common.Entities.Enums.ColumnEnum.Field,
                            FieldID = settingsTableItem.FieldID
                        });
                    }
                }
            }


            List<Item> gridItems = GetGridData(principalID, delegateID, viewItem, solutionID, dispachMode, groupID, statisticID);
            return gridItems;
        }

        /// <summary>
        /// Does the same column step as the custom-field loader, but with the DocumentField type.
        /// Meeting items are returned, and meeting documents are used only to look up further
        /// items; results with any other DocType are dropped. Example: 3 meeting items plus
        /// documents with DocIDs 10 and 11 give the 3 items plus whatever GetSubItemsForTable
        /// returns for 10 and 11.
        /// </summary>
        private List<Item> GetItemsForTableDocsTables(long principalID, long delegateID, Shared.Web.Common.Entities.Views.ViewItem viewItem, long solutionID, bool dispachMode, long groupID, long statisticID, SettingsTableItem settingsTableItem = null)
        {
            if (settingsTableItem != null)
            {
                if (settingsTableItem.FieldID > 0 && viewItem != null && viewItem.Columns != null)
                {
                    //add column for custom field id in view
                    Shared.Web.Common.Entities.Views.ColumnItem column = viewItem.Columns.Find(c => c.FieldID == settingsTableItem.FieldID && c.Type == Shared.Web.Common.Entities.Enums.ColumnEnum.DocumentField);
                    if (column == null)
                    {
                        viewItem.Columns.Add(new Shared.Web.Common.Entities.Views.ColumnItem
                        {
                            Type = Shared.Web.Common.Entities.Enums.ColumnEnum.DocumentField,
                            FieldID = settingsTableItem.FieldID
                        });
                    }
                }
            }

            List<Item> docItems = GetGridData(principalID, delegateID, viewItem, solutionID, dispachMode, groupID, statisticID);

            // Both filters are lazy Where queries over docItems; documents is enumerated once by
            // the Count check and again by ToList.
            IEnumerable<Item> meetings = docItems.Where(i => i.DocType == (int)Shared.Web.Common.Entities.Enums.DocTypes.MeetingItem);
            IEnumerable<Item> documents = docItems.Where(i => i.DocType == (int)Shared.Web.Common.Entities.Enums.DocTypes.MeetingDocument);

            // The result starts with the meeting items only; the meeting documents themselves are
            // never added to it.
            List<Item> items = new List<Item>(meetings);

            //if we 0 meeting docs do not make the sibling item query
            if (documents.Count() > 0)
            {
                // Skipping this call when there are no documents avoids a second query with an
                // empty IN list.
                List<Item> subItems = GetSubItemsForTable(principalID, delegateID, viewItem, solutionID, dispachMode, groupID, statisticID, documents.ToList());
                items.AddRange(subItems);
            }

            return items;
        }

        /// <summary>
        /// Runs a second grid query for MeetingItem records, with one condition flagged ParentItem:
        /// DocID IN the DocIDs of the items passed in, which the caller supplies as meeting
        /// documents. Columns and most query settings are copied from the view. The date range
        /// (DateField "None" with no dates), statuses and types are cleared, so those filters from
        /// the original view do not narrow this query. Example: DocIDs 10 and 11 give the values
        /// ["10", "11"].
        /// </summary>
        private List<Item> GetSubItemsForTable(long principalID, long delegateID, Shared.Web.Common.Entities.Views.ViewItem viewItem, long solutionID, bool dispachMode, long groupID, long statisticID,
            List<Item> meetings)
        {
            //create a sibling view with a condition containing the ids of the item parents as ids from meetings
            Shared.Web.Common.Entities.Views.ViewItem tViewItem = new Shared.Web.Common.Entities.Views.ViewItem
            {
                Active = true,
                Columns = viewItem.Columns,
                ColumnsJSON = viewItem.ColumnsJSON,
                CopyItemsType = viewItem.CopyItemsType,
                CreatedBy = viewItem.CreatedBy,
                CreatedOn = viewItem.CreatedOn,
                IsCopyItems = viewItem.IsCopyItems,
                IsFavorite = viewItem.IsFavorite,
                IsPublic = viewItem.IsPublic,
                IsSolutionsOnly = viewItem.IsSolutionsOnly,
                Name = viewItem.Name,
                QueryJSON = viewItem.QueryJSON,
                Section = viewItem.Section,
                ViewID = viewItem.ViewID,
                Query = new Shared.Web.Common.Entities.Views.QueryItem
                {
                    ArchiveDB = viewItem.Query.ArchiveDB,
                    DateRange = new DateRange() { DateField = "None", StartDate = null, EndDate = null },
                    DocType = Shared.Web.Common.Entities.Enums.DocTypes.MeetingItem,
                    Employees = viewItem.Query.Employees,
                    FieldsProperties = viewItem.Query.FieldsProperties,
                    Filters = viewItem.Query.Filters,
                    Grouping = viewItem.Query.Grouping,
                    IgnorePermissions = viewItem.Query.IgnorePermissions,
                    ViewItemsNotRead = viewItem.Query.ViewItemsNotRead,
                    LimitComments = viewItem.Query.LimitComments,
                    LimitUpdates = viewItem.Query.LimitUpdates,
                    PageOrientation = viewItem.Query.PageOrientation,
                    SearchStr = viewItem.Query.SearchStr,
                    ShowArchived = viewItem.Query.ShowArchived,
                    Sort = viewItem.Query.Sort,
                    SortOrder = viewItem.Query.SortOrder,
                    Statuses = new List<int>(),
                    Types = new List<long>(),
                    UserRoles = viewItem.Query.UserRoles,
                    Conditions = new List<Shared.Web.Common.Entities.Views.ConditionBase>()
                    {
                        new Condition{
                            AndOr = "",
                            Not = "",
                            ParentItem = true,
                            Operator = "IN",
                            Field = "DocID",
                            TemplateID = null,
                            Type = null,
                            Days = null,
                            EndDate = null,
                            StartDate = null,
                            Values = meetings.Select(m => m.DocID.ToString()).ToList()
                        }
                    },
                    TOPX = viewItem.Query.TOPX
                }
            };

            // Reuses GetGridData with the same principal, delegate, solution, dispatch mode, group
            // and statistic as the first fetch, changing only the view.
            List<Item> meetingDocs = GetGridData(principalID, delegateID, tViewItem, solutionID, dispachMode, groupID, statisticID);
            return meetingDocs;
        }



        /// <summary>
        /// Maps document IDs to their Subject from ABDocs. An empty list returns an empty
        /// dictionary without touching the database, which also keeps an empty IN () out of the
        /// SQL. IDs with no matching row are absent from the result. Repeated input IDs still match
        /// each row once, so ToDictionary gets unique keys.
        /// </summary>
        public Dictionary<long, string> GetDocIDNames(List<long> ids)
        {
            // The same joined text is used both in the log message and in the IN clause.
            string strIDs = string.Join(",", ids);
            Log.DebugFormat("Entering GetDocIDNames, ids: {0}", "[" + strIDs + "]");
            Dictionary<long, string> items = new Dictionary<long, string>();
            if (ids.Count > 0)
            {
                NPoco.Database db = GetDB();
                // The NOLOCK table hint reads without waiting on locks, so rows that are being
                // changed may be read uncommitted.
                string sqlSelect = $"SELECT DocID AS ID, Subject AS Name FROM ABDocs (NOLOCK) WHERE DocID IN ({strIDs})";
                var result = db.Fetch<IDNameItem>(sqlSelect);
                // Keys come from DocID (aliased ID) and values from Subject (aliased Name).
                items = result.ToDictionary(x => x.ID, x => x.Name);
            }

            Log.Debug("Exiting GetDocIDNames");
            return items;
        }
    }
}
