/*
 * Builds the text of one SQL Server batch for the grid, and the Dapper parameters it reads;
 * running the batch is left to the caller. GetDataQuery writes the steps in this order:
 * #DelegateIDs and #ProcessManagers, then #AffectingDocIDs when a tile affects the grid, then
 * BasePrivateSql's #Items, the tree loop, the item select, the principal select, the columns'
 * suffix, and finally the drops of the temp tables. A view condition passes from GetConditionsSql
 * through GetConditionsGroupSql and GetConditionSql to GetValueCompareSql or GetSetCompareSql, and
 * then to GetCompareSql, where ToSqlLiteral writes its values into the text as literals. The
 * thread-static treeViewQuery carries the last query's tree flag to GridIndexManager. #Ids from
 * InsertIdsBulkCopy lives in the connection's session, so it has to be filled on the same
 * connection that then runs the batch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using Dapper;
using SelraNia.Common.Config;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;

namespace SelraNia.Server.Logic
{
    /// <summary>
    /// The grid query: GetDataQuery puts BasePrivateSql (the items the delegate may see, in #Items), the view's
    /// conditions and GetColumnsSql (the field values, parents, rights…) together into one batch whose result sets
    /// GetGridItems / GetItemsWithFields read in order: Items, ItemProperties, RawFieldValue, ABFieldList,
    /// RawFieldKeyValue ×6, ParentItem, ParentFieldValue, ItemDocRight, ItemUniqueData, ItemAdditionalData[, ABTrackChange].
    /// </summary>
    public partial class GridLogic
    {
        private const int OnTimeStatusClose = 8;
        // the user statuses that end an item for him (its EndDate), as the DPEnd join reads them
        private const string EndUserStatuses = "8, 19";

        /// <summary>
        /// Each thread holds its own copy, with a default of false. GetDataQuery sets it, so
        /// GridIndexManager sees the flag of the last query built on the calling thread; code
        /// reading it on another thread gets that thread's value instead.
        /// </summary>
        [ThreadStatic]
        private static bool treeViewQuery;

        /// <summary>
        /// GridIndexManager holds no state of its own and only reads the thread-static flag, so
        /// this one instance can serve every thread.
        /// </summary>
        private readonly GridIndexManager indexManager = new GridIndexManager();

        /// <summary>The parent of the tree view's main item, set while the tree items are filled.</summary>
        public long TreeViewParentDocID { get; set; }

        /// <summary>Tells SetItemInfo whether the query this thread built last was a tree view query.</summary>
        private class GridIndexManager
        {
            public bool isTreeView()
            {
                // The result depends on the calling thread, not on this instance.
                return treeViewQuery;
            }
        }

        public SqlConnection GetConn()
        {
            // Each call returns a new connection that is not yet open; the caller opens it and
            // disposes of it.
            return new SqlConnection(GlobalSettings.DBS.SelraNia);
        }

        /// <summary>The custom field that holds an item's group (setting GroupFieldID, 0 when there is none).</summary>
        public long GroupFieldID()
        {
            // A missing setting gives -1. Any value of 0 or below becomes 0, which GetDataQuery
            // reads as "no group field", so a groupID is then ignored.
            long groupFieldID = SettingsModal.Modal.GetServerSettings("GroupFieldID", -1L);
            return groupFieldID > 0 ? groupFieldID : 0;
        }

        /// <summary>Puts the ids into #Ids (DocID) of the connection, for the query built with ItemIds.</summary>
        public void InsertIdsBulkCopy(List<long> ids, SqlConnection conn, SqlTransaction transaction)
        {
            // With null ids no #Ids table is created, and none left on the connection by an
            // earlier call is dropped.
            if (ids == null)
            {
                return;
            }
            // The earlier #Ids is dropped first because the table lives for the whole session:
            // without the drop, a second call on the same connection would fail at CREATE TABLE.
            using (var command = new SqlCommand("IF OBJECT_ID('tempdb..#Ids') IS NOT NULL DROP TABLE #Ids\r\nCREATE TABLE #Ids (DocID BIGINT NOT NULL PRIMARY KEY)", conn, transaction))
            {
                command.ExecuteNonQuery();
            }
            // The one column matches #Ids by position, as SqlBulkCopy maps columns by ordinal when
            // no mappings are given.
            var table = new DataTable();
            table.Columns.Add("DocID", typeof(long));
            // Distinct is needed because DocID is the primary key of #Ids: a repeated id would
            // make the bulk copy fail. For example, [5, 5, 7] writes two rows. An empty list
            // leaves #Ids created but empty.
            foreach (long id in ids.Distinct())
            {
                table.Rows.Add(id);
            }
            // The bulk copy joins the caller's transaction, so the rows stay visible to commands
            // run in that same transaction.
            using (var bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transaction))
            {
                bulk.DestinationTableName = "#Ids";
                bulk.WriteToServer(table);
            }
        }

        /// <summary>
        /// Returns the batch text, and through parameters the values it reads. Whether this is the
        /// id-only form or the full one with the items' columns and the extra result sets depends
        /// on isColumnsDataNeeded. ItemIds or docIDs are passed on to BasePrivateSql and
        /// GetColumnsSql, which get a flag when ids are given.
        /// </summary>
        public string GetDataQuery(long principalID, long delegateID, ViewItem view, out DynamicParameters parameters, long solutionID = -1, bool dispachMode = false,
            long groupID = -1, string additionalSQL = "", long statisticID = -1, List<long> ItemIds = null, bool isTreeView = false, string orderByColumnDataType = null,
            bool isDisctinct = false, List<long> affectedDocID = null, int parentTreeRelation = 0, bool isMobile = false, int count = 0, List<long> docIDs = null,
            bool isColumnsDataNeeded = true, bool isLoadDataForDownload = false, List<ABTableItem> tableItems = null)
        {
            // view.ViewID is read here, so a null view throws before anything is built.
            Log.Debug("Entering GetDataQuery, principalID: " + principalID + ", delegateID: " + delegateID + ", viewID: " + view.ViewID + ", groupID: " + groupID + ", isTreeView: " + isTreeView);
            // This is set before any SQL is built, so the flag matches this query even if a later
            // step throws.
            treeViewQuery = isTreeView;

            // When both lists are given, ItemIds wins and docIDs is ignored.
            List<long> ids = ItemIds ?? docIDs;
            QueryItem query = view.Query;
            // The prefix goes straight before "dbo." on the item tables: ABDocs, ABCustomFields,
            // ABDocChildren and the like. Setup tables such as ABStages, ABStageTypes,
            // ABTemplates, ABFolders and ABLookupValues are read without it.
            string archiveDB = SafeDbPrefix(query.ArchiveDB);

            // These are read in the SQL as @PrincipalID and so on. TemplateID takes StringTypes
            // first; otherwise Types joined by commas, so [4, 7] gives "4,7"; otherwise an empty
            // string.
            parameters = new DynamicParameters();
            parameters.Add("PrincipalID", principalID);
            parameters.Add("DelegateID", delegateID);
            parameters.Add("SolutionID", solutionID);
            parameters.Add("StatisticID", statisticID);
            parameters.Add("DocType", query.DocType);
            parameters.Add("TemplateID", query.StringTypes ?? (query.Types != null ? string.Join(",", query.Types) : ""));
            parameters.Add("SearchStr", query.SearchStr ?? "");
            // @StartDate and @EndDate are added only when the query has a DateRange.
            if (query.DateRange != null)
            {
                parameters.Add("StartDate", query.DateRange.StartDate);
                parameters.Add("EndDate", query.DateRange.EndDate);
            }

            // The view's own conditions come first; the filters below are added to the same WHERE
            // with AND.
            SqlBuilder conditionSql = GetConditionsSql(query);
            var filters = new List<string>();
            // GroupFieldID is only read when a positive groupID is asked for. The group filter
            // needs both values to be positive: the item's group field must hold @GroupID in
            // IntValue.
            long groupFieldID = groupID > 0 ? GroupFieldID() : 0;
            if (groupFieldID > 0)
            {
                parameters.Add("GroupFieldID", groupFieldID);
                parameters.Add("GroupID", groupID);
                filters.Add("EXISTS (SELECT TOP (1) 1 FROM " + archiveDB + "dbo.ABCustomFields (NOLOCK) GCF WHERE GCF.DocID = I.DocID AND GCF.FieldID = @GroupFieldID AND GCF.IntValue = @GroupID)");
            }
            // When the solution's stages name no template, nothing is filtered. Otherwise the
            // item's template, with 0 for none, must belong to one of the solution's stages.
            if (solutionID > 0)
            {
                // a solution shows the items of its stages' templates (ABStages, ABStageTypes), when it names any
                filters.Add("(NOT EXISTS (SELECT TOP (1) 1 FROM dbo.ABStageTypes (NOLOCK) ST INNER JOIN dbo.ABStages (NOLOCK) S ON S.StageID = ST.StageID WHERE S.SolutionID = @SolutionID)" +
                    " OR EXISTS (SELECT TOP (1) 1 FROM " + archiveDB + "dbo.ABDocs (NOLOCK) SD INNER JOIN dbo.ABStageTypes (NOLOCK) ST ON ST.TemplateID = ISNULL(SD.CustomTemplateID, 0)" +
                    " INNER JOIN dbo.ABStages (NOLOCK) S ON S.StageID = ST.StageID WHERE SD.DocID = I.DocID AND S.SolutionID = @SolutionID))");
            }
            // A null list adds no filter. An empty list gives "1 = 0", an empty grid, and never
            // names #AffectingDocIDs, which is only created for a non-empty list. For example,
            // parentTreeRelation 2 keeps only the sub items two levels below the affecting items;
            // a negative value counts as 0.
            if (affectedDocID != null)
            {
                filters.Add(affectedDocID.Count > 0 ? "I.DocID IN (SELECT AF.DocID FROM #AffectingDocIDs AF WHERE AF.Level = " + Math.Max(parentTreeRelation, 0) + ")" : "1 = 0");
            }
            // As with affectedDocID, an empty list shows nothing, not everything. The ids go into
            // the text through FormatSqlInteger, with duplicates removed.
            if (tableItems != null)
            {
                // a manager table's grid (GetGridItemsByManagersTables) holds the table's items only
                filters.Add(tableItems.Count > 0 ? "I.DocID IN (" + string.Join(",", tableItems.Select(t => FormatSqlInteger(t.DocID)).Distinct()) + ")" : "1 = 0");
            }
            if (filters.Count > 0)
            {
                // The condition WHERE from GetConditionsSql already ends with a line break, so the
                // result reads "WHERE (conditions)\r\n AND f1 AND f2\r\n"; with no conditions it
                // is "WHERE f1 AND f2".
                conditionSql.WhereSql = (string.IsNullOrEmpty(conditionSql.WhereSql) ? "WHERE " : conditionSql.WhereSql + " AND ") + string.Join(" AND ", filters) + "\r\n";
            }

            var sql = new StringBuilder();
            // Dirty reads for the whole batch, on top of the NOLOCK hint on each table.
            sql.AppendLine("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // a view's EndDate range (GetMainFilter, DateFieldDic) reads @@Close, as the managers query declares it
            sql.AppendLine("DECLARE @@Close BIGINT SET @@Close = " + OnTimeStatusClose);
            // These tables are created first because the principal select below reads
            // #DelegateIDs, and the batch's later steps come after them.
            sql.AppendLine(GetDelegatesAndProcessManagersSql(archiveDB));
            // The same test as the filter above, so #AffectingDocIDs exists whenever the filter
            // names it.
            if (affectedDocID != null && affectedDocID.Count > 0)
            {
                sql.AppendLine(GetAffectingDocIDsSql(affectedDocID, parentTreeRelation, archiveDB));
            }
            // A null additionalSQL is passed on as an empty string.
            sql.AppendLine(BasePrivateSql(delegateID, view, conditionSql, additionalSQL ?? "", isTreeView, false, ids));
            // Each pass runs BasePrivateSql with no view conditions in tree mode, then deletes
            // repeated (GridParentID, DocID) rows. The loop stops when a pass leaves the count
            // where it was. For example, 1 item that gains 3 sub items makes 4; if the next pass
            // adds nothing new, the loop ends.
            if (isTreeView)
            {
                // the tree: each level's sub items (GridParentID their parent) join #Items, until a level brings no new one
                sql.AppendLine(@"DECLARE @@TreeItems INT = 0
WHILE @@TreeItems < (SELECT COUNT(*) FROM #Items)
BEGIN
    SET @@TreeItems = (SELECT COUNT(*) FROM #Items)
" + BasePrivateSql(delegateID, view, new SqlBuilder(), "", true, true) + @"
    ;WITH TreeItems AS (SELECT ROW_NUMBER() OVER (PARTITION BY T.GridParentID, T.DocID ORDER BY T.DocID) AS N FROM #Items T)
    DELETE FROM TreeItems WHERE N > 1
END");
            }

            // A count of 0 or below means no TOP, so every item is returned.
            int top = count > 0 ? count : 0;
            string topSql = top > 0 ? "TOP (" + top + ") " : "";
            // The id-only form returns one result set of distinct DocIDs in the view's order,
            // drops the temp tables and skips the columns and the extra result sets.
            if (!isColumnsDataNeeded)
            {
                sql.AppendLine("SELECT " + topSql + "I.DocID FROM (SELECT DISTINCT DocID FROM #Items) I\r\nORDER BY " + GetOrderBySql(view, archiveDB, orderByColumnDataType));
                sql.Append(GetDropTempTablesSql());
                return sql.ToString();
            }

            SqlBuilder columnsSql = GetColumnsSql(view, true, ids != null, isTreeView);
            string orderBySql = GetOrderBySql(view, archiveDB, orderByColumnDataType);
            // The position of the last space splits the order into its expression and its " ASC"
            // or " DESC" ending. For example, "(SELECT … ) DESC" splits into "(SELECT … )" and "
            // DESC".
            int orderByDirection = orderBySql.LastIndexOf(' ');

            // With DISTINCT, SQL Server requires the ORDER BY items to be in the select list, so
            // the sort expression is selected as OrderByValue and the order uses that name. The
            // LEFT JOINs keep items that have no task or meeting row. D.ModifiedOn DESC breaks
            // ties. The second select gives one row per item for the delegate and for each of its
            // groups that has a principal row on it, so an item can have several.
            sql.AppendLine("SELECT " + (isDisctinct ? "DISTINCT " : "") + topSql + @"
    I.DocID
    ,I.Status
    ,I.OnTimeStatus
    ,I.ChartType" + (isTreeView ? "\r\n    ,I.GridParentID" : "\r\n    ,I.IsRead") + @"
    ,D.Subject
    ,D.DocType
    ,D.TStamp
    ,ISNULL(D.CustomTemplateID, 0) AS TemplateID
    ,D.CreatedOn
    ,D.ModifiedOn" + (isDisctinct ? "\r\n    ," + orderBySql.Substring(0, orderByDirection) + " AS OrderByValue" : "") + columnsSql.ColumnsSql + @"
FROM #Items I
INNER JOIN " + archiveDB + @"dbo.ABDocs (NOLOCK) D ON D.DocID = I.DocID
LEFT JOIN " + archiveDB + @"dbo.ABTasks (NOLOCK) T ON T.DocID = D.DocID
LEFT JOIN " + archiveDB + @"dbo.ABMeetings (NOLOCK) M ON M.DocID = D.DocID" + columnsSql.FromSql + @"
ORDER BY " + (isDisctinct ? "OrderByValue" + orderBySql.Substring(orderByDirection) : orderBySql) + @", D.ModifiedOn DESC

SELECT
    DP.PrincipalID AS DelegateID
    ,I.DocID
    ,I.DocID AS ParentDocID
    ,ISNULL(DP.FolderID, 0) AS FolderID
    ,ISNULL(F.Name, N'') AS FolderName
    ," + (isTreeView ? "I.GridParentID" : "CAST(NULL AS BIGINT)") + @" AS GridParentID" +
                // the tree's main item (no parent) carries a ProcessID: SetItemInfo finds it by it and gives the others their parents
                (isTreeView ? "\r\n    ,CASE WHEN I.GridParentID IS NULL THEN NEWID() END AS ProcessID" : "") + @"
FROM #Items I
INNER JOIN " + archiveDB + @"dbo.ABDocPrincipals (NOLOCK) DP ON DP.DocID = I.DocID
LEFT JOIN dbo.ABFolders (NOLOCK) F ON F.FolderID = DP.FolderID
WHERE DP.PrincipalID IN (SELECT ID FROM #DelegateIDs)");
            // The suffix's own selects follow the two above, in the order GetColumnsSql writes
            // them.
            sql.AppendLine(columnsSql.SuffixSql);
            // The drops let the same connection run another batch: #DelegateIDs is made with
            // SELECT INTO, which fails when the table is still there.
            sql.Append(GetDropTempTablesSql());

            Log.Debug("Exiting GetDataQuery");
            return sql.ToString();
        }

        /// <summary>
        /// #DelegateIDs: the delegate and the groups it is a member of (rights given to a group are its members');
        /// #ProcessManagers: admin right 1 on the items of the templates whose ProcessManagers list the delegate himself,
        /// when he has one of the process managers' roles (as GetProcessManagersByDocIDs counts them).
        /// </summary>
        private static string GetDelegatesAndProcessManagersSql(string archiveDB)
        {
            // UNION removes a delegate id that equals one of its group ids. #ProcessManagers takes
            // items whose template lists the delegate in its comma list of ProcessManagers, and
            // only when the delegate holds one of the four named roles. Those items get access
            // right 1, the same value as DBCommon.ExtractFrom.
            return @"
SELECT @DelegateID AS ID
INTO #DelegateIDs
UNION
SELECT GM.GroupID FROM dbo.ABGroupMembers (NOLOCK) GM WHERE GM.MemberID = @DelegateID

CREATE TABLE #ProcessManagers (DocID BIGINT, PrincipalID BIGINT, AccessRight INT, SortIndex INT, IsProcessManager BIT)

INSERT INTO #ProcessManagers (DocID, PrincipalID, AccessRight, SortIndex, IsProcessManager)
SELECT DISTINCT D.DocID, PM.Value, 1, 0, 1
FROM " + archiveDB + @"dbo.ABDocs (NOLOCK) D
INNER JOIN dbo.ABTemplates (NOLOCK) TPM ON TPM.TemplateID = D.CustomTemplateID
CROSS APPLY dbo.GetLongArrayEx(TPM.ProcessManagers, ',') PM
INNER JOIN dbo.netsqlazman_AuthorizationsTable (NOLOCK) AT ON CAST(AT.objectSid AS BIGINT) = PM.Value
INNER JOIN dbo.netsqlazman_ItemsTable (NOLOCK) IT ON IT.ItemId = AT.ItemId
WHERE TPM.ProcessManagers IS NOT NULL AND TPM.ProcessManagers != '' AND PM.Value = @DelegateID AND IT.Name IN ('Administrator', 'Power', 'Pro', 'LocalAdministrator')
";
        }

        /// <summary>
        /// #AffectingDocIDs (DocID, Level): the items another tile affects this one with (Level 0) and their sub items
        /// (ABDocChildren) down to the tile's relation in the parent tree (Level 1 their sub items, 2 theirs, …).
        /// </summary>
        private static string GetAffectingDocIDsSql(List<long> affectedDocID, int parentTreeRelation, string archiveDB)
        {
            // The ids are longs joined by commas, so they need no quoting inside the N'' literal.
            // Each pass adds the children of the previous level only. With relation 2: level 0
            // holds the given items, level 1 their children and level 2 the grandchildren. With
            // relation 0 the loop never runs.
            return @"SELECT DISTINCT Value AS DocID, 0 AS Level
INTO #AffectingDocIDs
FROM dbo.GetLongArrayEx(N'" + string.Join(",", affectedDocID.Distinct()) + @"', ',')

DECLARE @@AffectingLevel INT = 0
WHILE @@AffectingLevel < " + Math.Max(parentTreeRelation, 0) + @"
BEGIN
    INSERT INTO #AffectingDocIDs (DocID, Level)
    SELECT DISTINCT DC.ChildID, @@AffectingLevel + 1
    FROM " + archiveDB + @"dbo.ABDocChildren (NOLOCK) DC
    INNER JOIN #AffectingDocIDs AF ON AF.DocID = DC.ParentID AND AF.Level = @@AffectingLevel
    SET @@AffectingLevel = @@AffectingLevel + 1
END
";
        }

        /// <summary>
        /// The order of the view's sort (Query.Sort[0], Query.SortOrder -1 descending) over the items I: a system
        /// field of ConditionColumns or a custom field by its column's data type (orderByColumnDataType when given);
        /// without a sort, NoSort or a field it can't read, the latest modified first, as SortItems starts.
        /// </summary>
        private string GetOrderBySql(ViewItem view, string archiveDB, string orderByColumnDataType)
        {
            // {0} takes the archive prefix, so the default order reads ModifiedOn from the same
            // tables as the items.
            const string defaultOrder = "(SELECT TOP (1) X.ModifiedOn FROM {0}dbo.ABDocs (NOLOCK) X WHERE X.DocID = I.DocID) DESC";
            QueryItem query = view.Query;
            // A missing query, an empty sort, or "NoSort" falls back to the latest modified first.
            if (query == null || query.Sort == null || query.Sort.Count == 0 || string.IsNullOrEmpty(query.Sort[0]) || query.Sort[0] == "NoSort")
            {
                return string.Format(defaultOrder, archiveDB);
            }
            string sortField = query.Sort[0];
            // Only SortOrder -1 sorts descending; any other value sorts ascending.
            string direction = query.SortOrder == -1 ? " DESC" : " ASC";
            long fieldID;
            string column;
            // A numeric sort field is a custom field id. Its data type comes from
            // orderByColumnDataType when that parses as a number, otherwise from the view's column
            // with that id, otherwise 0. Types 1, 2 and 3 sort on the int, date and float values;
            // 5 sorts on the lookup's text; any other type sorts on the string value as
            // NVARCHAR(4000).
            if (long.TryParse(sortField, NumberStyles.Integer, CultureInfo.InvariantCulture, out fieldID))
            {
                ColumnItem col = view.Columns != null ? view.Columns.FirstOrDefault(c => c.FieldID == fieldID) : null;
                int dataType;
                if (!int.TryParse(orderByColumnDataType, out dataType))
                {
                    dataType = col != null ? col.DataType : 0;
                }
                switch (dataType)
                {
                    case 1: column = "CF.IntValue"; break;
                    case 2: column = "CF.DateValue"; break;
                    case 3: column = "CF.FloatValue"; break;
                    case 5: column = "(SELECT TOP (1) P.LookupValue FROM dbo.ABLookupValues P WHERE P.LookupID = CF.IntValue)"; break;
                    default: column = "CAST(CF.StringValue AS NVARCHAR(4000))"; break;
                }
                return "(SELECT TOP (1) " + column + " FROM " + archiveDB + "dbo.ABCustomFields (NOLOCK) CF WHERE CF.DocID = I.DocID AND CF.FieldID = " +
                    fieldID.ToString(CultureInfo.InvariantCulture) + ")" + direction;
            }
            // A name that isn't in ConditionColumns falls back to the default order, without
            // logging.
            if (!ConditionColumns.TryGetValue(sortField, out column))
            {
                return string.Format(defaultOrder, archiveDB);
            }
            // Only the attachment count columns hold {0}; for the others Format changes nothing.
            // For example, Sort "Subject" with SortOrder 1 gives "(SELECT TOP (1) X.Subject FROM
            // <prefix>dbo.ABDocs (NOLOCK) X WHERE X.DocID = I.DocID) ASC".
            column = string.Format(column, archiveDB);
            return "(SELECT TOP (1) " + column + SystemFieldFromSql(column, archiveDB, "I.DocID") + ")" + direction;
        }

        private static string GetDropTempTablesSql()
        {
            var sb = new StringBuilder();
            // The OBJECT_ID guard skips tables this batch never made, such as #AffectingDocIDs.
            // #Ids is not in the list; InsertIdsBulkCopy drops its own earlier one.
            foreach (string table in new[] { "#Items", "#Templates", "#DelegateIDs", "#ProcessManagers", "#CustomFields", "#TempDocChildren", "#TempDocRights", "#TempDocPrincipals", "#ParentItems", "#ParentItemFields", "#AffectingDocIDs" })
            {
                sb.AppendLine("IF OBJECT_ID('tempdb.." + table + "') IS NOT NULL DROP TABLE " + table);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The on time status of a row of the items' inner select (I.Status, I.DueDate): closed, late, close to its
        /// due date (setting CloseToDueDateDays, 1 by default) or on time.
        /// </summary>
        private static string GetOnTimeStatusSqlCase()
        {
            // The WHENs are tried in order, so a closed item counts as done even when it is past
            // its due date. With days 1, an open item due in 12 hours is InJeopardy, and one due
            // in 2 days is InTarget. The text starts with a comma so it can be added to a select
            // list.
            int days = SettingsModal.Modal.GetServerSettings("CloseToDueDateDays", 1);
            return @",CASE
		WHEN I.Status = " + OnTimeStatusClose + @" THEN " + (int)DashboardOnTimeStatusEnum.DoneWithinTarget + @"
		WHEN I.DueDate IS NULL THEN " + (int)DashboardOnTimeStatusEnum.NotApplicable + @"
		WHEN I.DueDate < GETDATE() THEN " + (int)DashboardOnTimeStatusEnum.Late + @"
		WHEN I.DueDate < DATEADD(DAY, " + days.ToString(CultureInfo.InvariantCulture) + @", GETDATE()) THEN " + (int)DashboardOnTimeStatusEnum.InJeopardy + @"
		ELSE " + (int)DashboardOnTimeStatusEnum.InTarget + @"
	END";
        }

        /// <summary>The parent items of the items (@UserID's own status on them); all of them for an administrator.</summary>
        private string GetDocParentItemsSql(bool isAdmin, string archiveDB)
        {
            // Reads @UserID, which GetDataQuery does not add. The LEFT JOIN keeps parents where
            // the user has no principal row, with a null UserStatus. A non-admin only gets parents
            // where the user has some ABDocRights row.
            archiveDB = SafeDbPrefix(archiveDB);
            return @"SELECT DISTINCT
    DC.ChildID
    ,DC.ParentID AS DocID
    ,DC.ParentSubject AS [Subject]
    ,D.CustomTemplateID AS TemplateID
    ,DP.UserStatus
    ,D.Status
    ,D.DocType
FROM " + archiveDB + @"dbo.ABDocChildren (NOLOCK) DC
INNER JOIN " + archiveDB + @"dbo.ABDocs (NOLOCK) D ON D.DocID = DC.ParentID
LEFT JOIN " + archiveDB + @"dbo.ABDocPrincipals (NOLOCK) DP ON DP.DocID = DC.ParentID AND DP.PrincipalID = @UserID" +
                (isAdmin ? "" : @"
WHERE EXISTS (SELECT TOP (1) 1 FROM " + archiveDB + @"dbo.ABDocRights (NOLOCK) DR WHERE DR.DocID = DC.ParentID AND DR.PrincipalID = @UserID)");
        }

        /// <summary>
        /// The select list and joins of one system column of the view (From, TO and CC come with the doc users,
        /// the template with the unique data: they are only noted in systemFields).
        /// </summary>
        private SqlBuilder GetSystemFieldSql(ColumnItem column, string archiveDB, bool ignorePermissions, ref HashSet<string> systemFields, bool hasSubject)
        {
            var sb = new SqlBuilder();
            string name = column.Name ?? "";
            // systemFields is shared across the view's columns, so a name asked for twice yields
            // an empty builder the second time.
            if (!systemFields.Add(name))
            {
                return sb;
            }
            archiveDB = SafeDbPrefix(archiveDB);
            switch (name)
            {
                case "Subject":
                    // The main select already has D.Subject, so it is only added when the caller
                    // says it is missing.
                    if (!hasSubject)
                    {
                        sb.ColumnsSql = "\r\n    ,D.Subject";
                    }
                    break;
                case "DueDate":
                    // DocType 2 reads the meeting's due date; any other type reads the task's,
                    // which is null when there is no task row.
                    sb.ColumnsSql = "\r\n    ,CASE WHEN D.DocType = 2 THEN M.DueDate ELSE T.DueDate END AS DueDate";
                    break;
                case "OriginalDueDate":
                    sb.ColumnsSql = "\r\n    ,T.OriginalDueDate";
                    break;
                case "StartDate":
                case "PublishedDate":
                case "Reference":
                case "ActualWorkDuration":
                case "DescriptionText":
                    sb.ColumnsSql = "\r\n    ,D." + name;
                    break;
                case "Description":
                    sb.ColumnsSql = "\r\n    ,D.DescriptionText";
                    break;
                case "Priority":
                    sb.ColumnsSql = "\r\n    ,D.[Priority]";
                    break;
                case "StatusDate":
                case "EndDate":
                    // StatusDate and EndDate both need the delegate's principal row. The
                    // "#UserDocPrincipal" marker in systemFields makes sure the UDP join is added
                    // only once when both columns are shown.
                    if (!systemFields.Contains("#UserDocPrincipal"))
                    {
                        systemFields.Add("#UserDocPrincipal");
                        sb.FromSql = "\r\nLEFT JOIN " + archiveDB + "dbo.ABDocPrincipals (NOLOCK) UDP ON UDP.DocID = D.DocID AND UDP.PrincipalID = @DelegateID";
                    }
                    sb.ColumnsSql = name == "StatusDate"
                        ? "\r\n    ,UDP.StatusDate"
                        : "\r\n    ,CASE WHEN UDP.UserStatus IN (" + EndUserStatuses + ") THEN UDP.StatusDate ELSE NULL END AS EndDate";
                    break;
            }
            return sb;
        }

        /// <summary>The view's conditions as "WHERE (…)" over the items' inner select I (empty when there are none).</summary>
        private SqlBuilder GetConditionsSql(QueryItem queryItem)
        {
            // The builder stays empty for a null query, for no conditions, and for conditions that
            // were all skipped, so GetDataQuery then writes its own "WHERE ".
            var sb = new SqlBuilder();
            if (queryItem == null || queryItem.Conditions == null)
            {
                return sb;
            }
            string where = GetConditionsGroupSql(queryItem.Conditions, SafeDbPrefix(queryItem.ArchiveDB));
            if (where.Length > 0)
            {
                sb.WhereSql = "WHERE (" + where + ")\r\n";
            }
            return sb;
        }

        /// <summary>
        /// The conditions of a view or of a condition group (QueryGroupItem, nested as deep as the view has them),
        /// joined by each one's AndOr; a condition or group whose Not is "NOT" is negated.
        /// </summary>
        private string GetConditionsGroupSql(List<ConditionBase> conditions, string archiveDB)
        {
            // The AndOr of each condition joins it to the one before it, so the first one's AndOr
            // is never read. SQL binds AND before OR: A, B (OR), C (AND) reads as A OR (B AND C).
            // NOT is applied before the join.
            var where = new StringBuilder();
            foreach (ConditionBase conditionBase in conditions)
            {
                string conditionSql = null;
                var group = conditionBase as QueryGroupItem;
                var condition = conditionBase as Condition;
                // A group that yields no SQL is dropped, rather than written as "()".
                if (group != null && group.CriteriaConditions != null)
                {
                    string groupSql = GetConditionsGroupSql(group.CriteriaConditions, archiveDB);
                    conditionSql = groupSql.Length > 0 ? "(" + groupSql + ")" : null;
                }
                else if (condition != null && !string.IsNullOrWhiteSpace(condition.Field))
                {
                    conditionSql = GetConditionSql(condition, archiveDB);
                    if (conditionSql == null)
                    {
                        // A condition on a field that no branch of GetConditionSql knows is left
                        // out, so the query runs without it.
                        Log.Debug("GetConditionsSql, condition on an unknown field ignored: " + condition.Field);
                    }
                }
                if (conditionSql == null)
                {
                    continue;
                }
                if (string.Equals((conditionBase.Not ?? "").Trim(), "NOT", StringComparison.OrdinalIgnoreCase))
                {
                    conditionSql = "NOT " + conditionSql;
                }
                if (where.Length > 0)
                {
                    where.Append(string.Equals(conditionBase.AndOr, "OR", StringComparison.OrdinalIgnoreCase) ? "\r\n    OR " : "\r\n    AND ");
                }
                where.Append(conditionSql);
            }
            return where.ToString();
        }

        /// <summary>
        /// The system fields a condition or the view's sort may name (RulesHelper's CheckRuleDic), as columns of the
        /// item X (ABDocs) and of XT (ABTasks), XM (ABMeetings), XP (the delegate's ABDocPrincipals row) and XS (its
        /// ABDocSettings row), as the grid's DateFieldDic, GetSystemFieldSql and GetScheduledToSql read them.
        /// </summary>
        private static readonly Dictionary<string, string> ConditionColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "DocID", "X.DocID" },
            { "Status", "X.Status" },
            { "ItemStatus", "X.Status" },
            { "TemplateName", "ISNULL(X.CustomTemplateID, 0)" },
            { "TemplateID", "ISNULL(X.CustomTemplateID, 0)" },
            { "Template", "ISNULL(X.CustomTemplateID, 0)" },
            { "DocType", "X.DocType" },
            { "Subject", "X.Subject" },
            { "Description", "X.DescriptionText" },
            { "DescriptionText", "X.DescriptionText" },
            { "CreatedBy", "X.CreatedBy" },
            { "EnteredBy", "X.CreatedByDelegate" },
            { "CreatedByDelegate", "X.CreatedByDelegate" },
            { "Priority", "X.[Priority]" },
            { "CreatedOn", "X.CreatedOn" },
            { "ModifiedOn", "X.ModifiedOn" },
            { "StartDate", "X.StartDate" },
            { "PublishedDate", "X.PublishedDate" },
            { "Reference", "X.Reference" },
            { "ActualWorkDuration", "X.ActualWorkDuration" },
            { "OriginalDueDate", "XT.OriginalDueDate" },
            { "DueDate", "CASE WHEN X.DocType = 1 THEN XT.DueDate WHEN X.DocType = 2 THEN XM.DueDate END" },
            { "StatusDate", "XP.StatusDate" },
            { "EndDate", "CASE WHEN XP.UserStatus IN (" + EndUserStatuses + ") THEN XP.StatusDate ELSE NULL END" },
            { "FolderName", "ISNULL(XP.FolderID, 100)" },
            { "ScheduledTo", "XS.ScheduledTo" },
            { "Attachments", "(SELECT COUNT(*) FROM {0}dbo.ABAttachments (NOLOCK) XA WHERE XA.DocID = X.DocID)" },
            { "AttachCount", "(SELECT COUNT(*) FROM {0}dbo.ABAttachments (NOLOCK) XA WHERE XA.DocID = X.DocID)" },
        };

        /// <summary>
        /// For system fields, only these names pass the condition on to GetValueCompareSql, so only
        /// they read a first value such as a period name as a date period.
        /// </summary>
        private static readonly HashSet<string> DateConditionFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CreatedOn", "ModifiedOn", "StartDate", "PublishedDate", "OriginalDueDate", "DueDate", "StatusDate", "EndDate", "ScheduledTo"
        };

        /// <summary>
        /// The fields with several values an item: its users of one right (From 1, TO 2, CC 3 as DBCommon's
        /// ExtractFrom/To/Cc) and its sub items' status, type and template; the set's values are its column V.
        /// </summary>
        private static readonly Dictionary<string, string> ConditionSets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "From", "SELECT XR.PrincipalID AS V FROM {0}dbo.ABDocRights (NOLOCK) XR WHERE XR.DocID = {1} AND XR.AccessRight = " + DBCommon.ExtractFrom },
            { "TO", "SELECT XR.PrincipalID AS V FROM {0}dbo.ABDocRights (NOLOCK) XR WHERE XR.DocID = {1} AND XR.AccessRight = " + DBCommon.ExtractTo },
            { "CC", "SELECT XR.PrincipalID AS V FROM {0}dbo.ABDocRights (NOLOCK) XR WHERE XR.DocID = {1} AND XR.AccessRight = " + DBCommon.ExtractCc },
            { "SubItem_Status", "SELECT XC.Status AS V FROM {0}dbo.ABDocChildren (NOLOCK) XDC INNER JOIN {0}dbo.ABDocs (NOLOCK) XC ON XC.DocID = XDC.ChildID WHERE XDC.ParentID = {1}" },
            { "SubItem_DocType", "SELECT XC.DocType AS V FROM {0}dbo.ABDocChildren (NOLOCK) XDC INNER JOIN {0}dbo.ABDocs (NOLOCK) XC ON XC.DocID = XDC.ChildID WHERE XDC.ParentID = {1}" },
            { "SubItem_TemplateName", "SELECT ISNULL(XC.CustomTemplateID, 0) AS V FROM {0}dbo.ABDocChildren (NOLOCK) XDC INNER JOIN {0}dbo.ABDocs (NOLOCK) XC ON XC.DocID = XDC.ChildID WHERE XDC.ParentID = {1}" },
            { "SubItem_None", "SELECT XDC.ChildID AS V FROM {0}dbo.ABDocChildren (NOLOCK) XDC WHERE XDC.ParentID = {1}" },
        };

        /// <summary>
        /// On these fields each value keeps only the part before "|", so "42|x" is compared as 42.
        /// A condition whose Type is "User" is treated the same way.
        /// </summary>
        private static readonly HashSet<string> UserConditionFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "From", "TO", "CC", "CreatedBy", "EnteredBy", "CreatedByDelegate", "User"
        };

        /// <summary>A system field's value for the item docRef: a select of ABDocs X with the joins its column needs.</summary>
        private static string SystemFieldFromSql(string column, string archiveDB, string docRef)
        {
            // Each join is added only when the column names its alias; for example,
            // "XT.OriginalDueDate" adds only ABTasks. XP and XS are the delegate's own rows, and
            // XS also needs UserID to equal AccountID. The result starts with a space and ends at
            // "WHERE X.DocID = " followed by the item reference.
            string sql = " FROM " + archiveDB + "dbo.ABDocs (NOLOCK) X";
            if (column.Contains("XT."))
            {
                sql += " LEFT JOIN " + archiveDB + "dbo.ABTasks (NOLOCK) XT ON XT.DocID = X.DocID";
            }
            if (column.Contains("XM."))
            {
                sql += " LEFT JOIN " + archiveDB + "dbo.ABMeetings (NOLOCK) XM ON XM.DocID = X.DocID";
            }
            if (column.Contains("XP."))
            {
                sql += " LEFT JOIN " + archiveDB + "dbo.ABDocPrincipals (NOLOCK) XP ON XP.DocID = X.DocID AND XP.PrincipalID = @DelegateID";
            }
            if (column.Contains("XS."))
            {
                sql += " LEFT JOIN " + archiveDB + "dbo.ABDocSettings (NOLOCK) XS ON XS.DocID = X.DocID AND XS.UserID = XS.AccountID AND XS.AccountID = @DelegateID";
            }
            return sql + " WHERE X.DocID = " + docRef;
        }

        /// <summary>
        /// Returns the SQL for one condition, or null for a system field name that no table knows.
        /// The operator defaults to "=" and is compared in upper case. For IN, NOT IN and NOTIN,
        /// each value is also split on commas; empty values are dropped.
        /// </summary>
        private string GetConditionSql(Condition condition, string archiveDB)
        {
            string field = condition.Field.Trim();
            string type = condition.Type ?? "";
            string op = (condition.Operator ?? "=").Trim().ToUpperInvariant();
            bool userValues = UserConditionFields.Contains(field) || string.Equals(type, "User", StringComparison.OrdinalIgnoreCase);
            bool isList = op == "IN" || op == "NOT IN" || op == "NOTIN";
            var values = (condition.Values ?? new List<string>())
                .SelectMany(v => isList ? (v ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new[] { v ?? "" })
                .Select(v => v.Trim()).Where(v => v.Length > 0)
                .Select(v => userValues ? v.Split('|')[0] : v).ToList();
            // With ParentItem the value is read from the item's parents: DC comes from the EXISTS
            // added at the end.
            string docRef = condition.ParentItem ? "DC.ParentID" : "I.DocID";
            string sql;
            long fieldID;
            PeriodEnum period;
            // Enum.TryParse accepts numeric strings, so an all-digit first value is ruled out here
            // to keep a number from being read as a period.
            bool isPeriod = values.Count > 0 && !values[0].All(char.IsDigit) && Enum.TryParse(values[0], true, out period);
            // A numeric field is a custom field id. cfIDs lists, as V, each value that
            // dbo.GetLongArrayEx yields from the field's StringValue split on commas.
            if (long.TryParse(field, NumberStyles.Integer, CultureInfo.InvariantCulture, out fieldID))
            {
                string cfWhere = " WHERE CF.DocID = " + docRef + " AND CF.FieldID = " + fieldID.ToString(CultureInfo.InvariantCulture);
                string cf = "FROM " + archiveDB + "dbo.ABCustomFields (NOLOCK) CF" + cfWhere;
                string cfIDs = "SELECT A.Value AS V FROM " + archiveDB + "dbo.ABCustomFields (NOLOCK) CF CROSS APPLY dbo.GetLongArrayEx(CF.StringValue, ',') A" + cfWhere;
                switch (type.ToUpperInvariant())
                {
                    case "MULTILOOKUP":
                    case "USER":
                        sql = GetSetCompareSql(cfIDs, op, values);
                        break;
                    case "LOOKUP":
                        // An IntValue of 0 or below counts as no value, so ISEMPTY matches it.
                        sql = GetValueCompareSql(cf, "CASE WHEN CF.IntValue > 0 THEN CF.IntValue END", op, values);
                        break;
                    case "DATE":
                        sql = GetValueCompareSql(cf, "CF.DateValue", op, values, condition);
                        break;
                    case "FLOAT":
                        sql = GetValueCompareSql(cf, "CF.FloatValue", op, values);
                        break;
                    case "TEXT":
                        sql = GetValueCompareSql(cf, "CF.StringValue", op, values);
                        break;
                    case "BOOL":
                    case "BOOLEAN":
                        // "true" and "false", in any case, become 1 and 0; other values pass
                        // through unchanged.
                        sql = GetValueCompareSql(cf, "CF.IntValue", op, values.Select(v => v.Equals("true", StringComparison.OrdinalIgnoreCase) ? "1" : v.Equals("false", StringComparison.OrdinalIgnoreCase) ? "0" : v).ToList());
                        break;
                    default:
                        // Without a type, the column is guessed from the values. A period reads
                        // DateValue. All numbers read FloatValue when any has a dot ("3.5"),
                        // otherwise IntValue ("12"). All dates read DateValue, and anything else,
                        // such as "abc", reads StringValue.
                        string column = isPeriod ? "CF.DateValue" : AllNumbers(values) ? (values.Any(v => v.Contains(".")) ? "CF.FloatValue" : "CF.IntValue") : AllDates(values) ? "CF.DateValue" : "CF.StringValue";
                        sql = GetValueCompareSql(cf, column, op, values, condition);
                        if (column == "CF.IntValue" && (op == "=" || op == "IN") && values.Count > 0)
                        {
                            // multi lookup and multi user fields keep their ids in StringValue
                            sql = "(" + sql + " OR " + GetSetCompareSql(cfIDs, op, values) + ")";
                        }
                        break;
                }
            }
            else if (ConditionSets.ContainsKey(field))
            {
                // SubItem_None ignores the operator and the values: it is true when the item has
                // no sub items. The other sets match when one of their values does.
                string set = string.Format(ConditionSets[field], archiveDB, docRef);
                sql = field.Equals("SubItem_None", StringComparison.OrdinalIgnoreCase) ? "NOT EXISTS (" + set + ")" : GetSetCompareSql(set, op, values);
            }
            else
            {
                string column;
                if (!ConditionColumns.TryGetValue(field, out column))
                {
                    return null;
                }
                column = string.Format(column, archiveDB);
                // ISNULL(XP.FolderID, 100) makes a missing principal row or folder read as 100, so
                // ISEMPTY matches it and ISNOTEMPTY does not.
                if (field.Equals("FolderName", StringComparison.OrdinalIgnoreCase) && (op == "ISEMPTY" || op == "ISNOTEMPTY"))
                {
                    // no folder is the inbox, 100
                    sql = "EXISTS (SELECT TOP (1) 1" + SystemFieldFromSql(column, archiveDB, docRef) + " AND " + column + (op == "ISEMPTY" ? " = 100" : " <> 100") + ")";
                }
                else
                {
                    // Substring(1) drops the leading space, leaving the "FROM … WHERE …" form that
                    // GetValueCompareSql expects.
                    sql = GetValueCompareSql(SystemFieldFromSql(column, archiveDB, docRef).Substring(1), column, op, values, DateConditionFields.Contains(field) ? condition : null);
                }
            }
            // The item matches when any one of its parents meets the condition.
            if (condition.ParentItem)
            {
                sql = "EXISTS (SELECT TOP (1) 1 FROM " + archiveDB + "dbo.ABDocChildren (NOLOCK) DC WHERE DC.ChildID = I.DocID AND " + sql + ")";
            }
            return sql;
        }

        /// <summary>
        /// A condition on one value of the item (fromWhereSql: "FROM … WHERE …" of its row). A field with no row
        /// or no value is empty; a date condition whose first value is a period (PeriodEnum, with the condition's
        /// StartDate, EndDate and Days) asks for the dates of that period, as RulesHelper's CheckRuleDate does.
        /// </summary>
        private static string GetValueCompareSql(string fromWhereSql, string column, string op, List<string> values, Condition dateCondition = null)
        {
            // Each compare checks for the row and the value in one EXISTS. An empty check is "NOT
            // EXISTS a non-empty value", so a field with no row counts as empty.
            string exists = "EXISTS (SELECT TOP (1) 1 " + fromWhereSql + " AND ";
            PeriodEnum period;
            if (op == "ISEMPTY" || op == "IS NULL" || op == "EMPTY")
            {
                return "NOT " + exists + GetCompareSql(column, "ISNOTEMPTY", values) + ")";
            }
            // The same digit check as GetConditionSql. PeriodEnum.Empty matches items with no
            // date. A period that gives no start or end date matches nothing. The bounds are
            // written as invariant ISO literals with milliseconds.
            if (dateCondition != null && values.Count > 0 && !values[0].All(char.IsDigit) && Enum.TryParse(values[0], true, out period))
            {
                if (period == PeriodEnum.Empty)
                {
                    return "NOT " + exists + column + " IS NOT NULL)";
                }
                var range = new DateRange(period, dateCondition.StartDate, dateCondition.EndDate, dateCondition.Days ?? 0, "");
                range.RecalcDates();
                if (!range.StartDate.HasValue || !range.EndDate.HasValue)
                {
                    return "1 = 0";
                }
                return exists + column + " BETWEEN '" + range.StartDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) +
                    "' AND '" + range.EndDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "')";
            }
            return exists + GetCompareSql(column, op, values) + ")";
        }

        /// <summary>A condition on a field with several values (set: a select of them as V): one of them matches.</summary>
        private static string GetSetCompareSql(string set, string op, List<string> values)
        {
            // Empty means the set has no non-null value. The negative operators wrap the check in
            // NOT EXISTS, so "!=" 5 on TO means that no TO recipient is 5.
            if (op == "ISEMPTY" || op == "IS NULL" || op == "EMPTY")
            {
                return "NOT EXISTS (SELECT TOP (1) 1 FROM (" + set + ") S WHERE S.V IS NOT NULL)";
            }
            bool not = op == "!=" || op == "<>" || op == "NOT IN" || op == "NOTIN" || op == "NOTEQUALS";
            // Apart from ISNOTEMPTY and CURRENTUSER, every operator, comparisons such as ">"
            // included, becomes membership (IN) of the set. With no values the inner check is "1 =
            // 0": an IN condition then matches nothing, and a negative one matches everything.
            return (not ? "NOT " : "") + "EXISTS (SELECT TOP (1) 1 FROM (" + set + ") S WHERE " + GetCompareSql("S.V", op == "ISNOTEMPTY" || op == "CURRENTUSER" ? op : "IN", values) + ")";
        }

        private static string GetCompareSql(string column, string op, List<string> values)
        {
            // These operators ignore the values. Empty covers both NULL and an empty string, cast
            // so that numbers and dates can be compared with N''.
            switch (op)
            {
                case "CURRENTUSER":
                    return column + " = @DelegateID";
                case "ISEMPTY":
                case "IS NULL":
                case "EMPTY":
                    return "(" + column + " IS NULL OR CAST(" + column + " AS NVARCHAR(MAX)) = N'')";
                case "ISNOTEMPTY":
                case "IS NOT NULL":
                case "NOTEMPTY":
                    return "(" + column + " IS NOT NULL AND CAST(" + column + " AS NVARCHAR(MAX)) <> N'')";
            }
            // Every other operator needs a value, and without one the condition matches nothing.
            if (values.Count == 0)
            {
                return "1 = 0";
            }
            switch (op)
            {
                case "!=":
                case "<>":
                case "NOT IN":
                case "NOTIN":
                case "NOTEQUALS":
                    // The NULL test is needed because NOT IN with a NULL column is unknown, which
                    // would drop items that have no value.
                    return "(" + column + " IS NULL OR " + column + " NOT IN (" + string.Join(",", values.Select(ToSqlLiteral)) + "))";
                case ">":
                case "<":
                case ">=":
                case "<=":
                    // Only the first value is used, so ">" with [5, 9] is "> 5".
                    return column + " " + op + " " + ToSqlLiteral(values[0]);
                case "LIKE":
                case "CONTAINS":
                    // The value is escaped so that %, _ and [ in it are matched as plain
                    // characters.
                    return "CAST(" + column + " AS NVARCHAR(MAX)) LIKE N'%" + EscapeLike(values[0]) + "%'";
                case "STARTSWITH":
                    return "CAST(" + column + " AS NVARCHAR(MAX)) LIKE N'" + EscapeLike(values[0]) + "%'";
                case "BETWEEN":
                    // With one value, BETWEEN uses it as both bounds, an equality; a third value
                    // and beyond are ignored.
                    return column + " BETWEEN " + ToSqlLiteral(values[0]) + " AND " + ToSqlLiteral(values[values.Count > 1 ? 1 : 0]);
                default:
                    // "=" and any operator not named above, "EQUALS" for one, become "=" for one
                    // value and IN for several.
                    return values.Count == 1 ? column + " = " + ToSqlLiteral(values[0]) : column + " IN (" + string.Join(",", values.Select(ToSqlLiteral)) + ")";
            }
        }

        private static bool AllNumbers(List<string> values)
        {
            decimal d;
            // An empty list gives false, so the default column guess falls through to the date
            // check and then to StringValue.
            return values.Count > 0 && values.All(v => decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out d));
        }

        private static bool AllDates(List<string> values)
        {
            DateTime d;
            return values.Count > 0 && values.All(v => DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out d));
        }

        private static string ToSqlLiteral(string value)
        {
            long l;
            decimal d;
            DateTime dt;
            // The order of the checks matters: "12" parses as a long before it could be read as a
            // decimal or a date, so it is written through FormatSqlInteger; "3.5" is written as
            // the decimal 3.5.
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
            {
                return FormatSqlInteger(l);
            }
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
            {
                return d.ToString(CultureInfo.InvariantCulture);
            }
            // A date is written as a quoted ISO literal without milliseconds; any other text
            // becomes an N'' literal escaped by EscapeSqlLiteral.
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                return "'" + dt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "'";
            }
            return "N'" + EscapeSqlLiteral(value) + "'";
        }

        private static string EscapeLike(string value)
        {
            // "[" is replaced before "%" and "_", so the brackets added around those two are not
            // escaped again. For example, "5%_a" becomes "5[%][_]a".
            return EscapeSqlLiteral(value).Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
        }
    }
}
