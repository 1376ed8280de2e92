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
        private const int OnTimeStatusLate = -1;
        private const int OnTimeStatusCloseToDueDate = -2;
        private const int OnTimeStatusOnTime = -3;

        [ThreadStatic]
        private static bool treeViewQuery;

        private readonly GridIndexManager indexManager = new GridIndexManager();

        /// <summary>The parent of the tree view's main item, set while the tree items are filled.</summary>
        public long TreeViewParentDocID { get; set; }

        /// <summary>Tells SetItemInfo whether the query this thread built last was a tree view query.</summary>
        private class GridIndexManager
        {
            public bool isTreeView()
            {
                return treeViewQuery;
            }
        }

        public SqlConnection GetConn()
        {
            return new SqlConnection(GlobalSettings.DBS.SelraNia);
        }

        /// <summary>The custom field that holds an item's group (setting GroupFieldID, 0 when there is none).</summary>
        public long GroupFieldID()
        {
            long groupFieldID = SettingsModal.Modal.GetServerSettings("GroupFieldID", -1L);
            return groupFieldID > 0 ? groupFieldID : 0;
        }

        /// <summary>Puts the ids into #Ids (DocID) of the connection, for the query built with ItemIds.</summary>
        public void InsertIdsBulkCopy(List<long> ids, SqlConnection conn, SqlTransaction transaction)
        {
            if (ids == null)
            {
                return;
            }
            using (var command = new SqlCommand("IF OBJECT_ID('tempdb..#Ids') IS NOT NULL DROP TABLE #Ids\r\nCREATE TABLE #Ids (DocID BIGINT NOT NULL PRIMARY KEY)", conn, transaction))
            {
                command.ExecuteNonQuery();
            }
            var table = new DataTable();
            table.Columns.Add("DocID", typeof(long));
            foreach (long id in ids.Distinct())
            {
                table.Rows.Add(id);
            }
            using (var bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transaction))
            {
                bulk.DestinationTableName = "#Ids";
                bulk.WriteToServer(table);
            }
        }

        public string GetDataQuery(long principalID, long delegateID, ViewItem view, out DynamicParameters parameters, long solutionID = -1, bool dispachMode = false,
            long groupID = -1, string additionalSQL = "", long statisticID = -1, List<long> ItemIds = null, bool isTreeView = false, string orderByColumnDataType = null,
            bool isDisctinct = false, List<long> affectedDocID = null, int parentTreeRelation = 0, bool isMobile = false, int count = 0, List<long> docIDs = null,
            bool isColumnsDataNeeded = true, bool isLoadDataForDownload = false, List<ABTableItem> tableItems = null)
        {
            Log.Debug("Entering GetDataQuery, principalID: " + principalID + ", delegateID: " + delegateID + ", viewID: " + view.ViewID + ", groupID: " + groupID + ", isTreeView: " + isTreeView);
            treeViewQuery = isTreeView;

            List<long> ids = ItemIds ?? docIDs;
            QueryItem query = view.Query;
            string archiveDB = SafeDbPrefix(query.ArchiveDB);

            parameters = new DynamicParameters();
            parameters.Add("PrincipalID", principalID);
            parameters.Add("DelegateID", delegateID);
            parameters.Add("SolutionID", solutionID);
            parameters.Add("StatisticID", statisticID);
            parameters.Add("DocType", query.DocType);
            parameters.Add("TemplateID", query.StringTypes ?? (query.Types != null ? string.Join(",", query.Types) : ""));
            parameters.Add("SearchStr", query.SearchStr ?? "");
            if (query.DateRange != null)
            {
                parameters.Add("StartDate", query.DateRange.StartDate);
                parameters.Add("EndDate", query.DateRange.EndDate);
            }

            SqlBuilder conditionSql = GetConditionsSql(query);
            var filters = new List<string>();
            long groupFieldID = groupID > 0 ? GroupFieldID() : 0;
            if (groupFieldID > 0)
            {
                parameters.Add("GroupFieldID", groupFieldID);
                parameters.Add("GroupID", groupID);
                filters.Add("EXISTS (SELECT TOP (1) 1 FROM " + archiveDB + "dbo.ABCustomFields (NOLOCK) GCF WHERE GCF.DocID = I.DocID AND GCF.FieldID = @GroupFieldID AND GCF.IntValue = @GroupID)");
            }
            if (affectedDocID != null)
            {
                filters.Add(affectedDocID.Count > 0 ? "I.DocID IN (" + string.Join(",", affectedDocID.Distinct()) + ")" : "1 = 0");
            }
            if (filters.Count > 0)
            {
                conditionSql.WhereSql = (string.IsNullOrEmpty(conditionSql.WhereSql) ? "WHERE " : conditionSql.WhereSql + " AND ") + string.Join(" AND ", filters) + "\r\n";
            }

            var sql = new StringBuilder();
            sql.AppendLine("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            sql.AppendLine(GetDelegatesAndProcessManagersSql(archiveDB));
            sql.AppendLine(BasePrivateSql(delegateID, view, conditionSql, additionalSQL ?? "", isTreeView, false, ids));

            int top = count > 0 ? count : 0;
            string topSql = top > 0 ? "TOP (" + top + ") " : "";
            if (!isColumnsDataNeeded)
            {
                sql.AppendLine("SELECT " + (isDisctinct ? "DISTINCT " : "") + topSql + "I.DocID FROM #Items I");
                sql.Append(GetDropTempTablesSql());
                return sql.ToString();
            }

            SqlBuilder columnsSql = GetColumnsSql(view, true, ids != null, isTreeView);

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
    ,D.ModifiedOn" + columnsSql.ColumnsSql + @"
FROM #Items I
INNER JOIN " + archiveDB + @"dbo.ABDocs (NOLOCK) D ON D.DocID = I.DocID
LEFT JOIN " + archiveDB + @"dbo.ABTasks (NOLOCK) T ON T.DocID = D.DocID
LEFT JOIN " + archiveDB + @"dbo.ABMeetings (NOLOCK) M ON M.DocID = D.DocID" + columnsSql.FromSql + @"
ORDER BY D.ModifiedOn DESC

SELECT
    DP.PrincipalID AS DelegateID
    ,I.DocID
    ,I.DocID AS ParentDocID
    ,ISNULL(DP.FolderID, 0) AS FolderID
    ,ISNULL(F.Name, N'') AS FolderName
    ," + (isTreeView ? "I.GridParentID" : "CAST(NULL AS BIGINT)") + @" AS GridParentID
FROM #Items I
INNER JOIN " + archiveDB + @"dbo.ABDocPrincipals (NOLOCK) DP ON DP.DocID = I.DocID
LEFT JOIN dbo.ABFolders (NOLOCK) F ON F.FolderID = DP.FolderID
WHERE DP.PrincipalID IN (SELECT ID FROM #DelegateIDs)");
            sql.AppendLine(columnsSql.SuffixSql);
            sql.Append(GetDropTempTablesSql());

            Log.Debug("Exiting GetDataQuery");
            return sql.ToString();
        }

        /// <summary>
        /// #DelegateIDs: the delegate and the groups it is a member of (rights given to a group are its members');
        /// #ProcessManagers: admin rights of the templates' process managers on their items.
        /// </summary>
        private static string GetDelegatesAndProcessManagersSql(string archiveDB)
        {
            return @"
SELECT @DelegateID AS ID
INTO #DelegateIDs
UNION
SELECT GM.GroupID FROM dbo.ABGroupMembers (NOLOCK) GM WHERE GM.MemberID = @DelegateID

CREATE TABLE #ProcessManagers (DocID BIGINT, PrincipalID BIGINT, AccessRight INT, SortIndex INT, IsProcessManager BIT)

INSERT INTO #ProcessManagers (DocID, PrincipalID, AccessRight, SortIndex, IsProcessManager)
SELECT D.DocID, X.ID, 1, 0, 1
FROM " + archiveDB + @"dbo.ABDocs (NOLOCK) D
INNER JOIN dbo.ABTemplates (NOLOCK) TPM ON TPM.TemplateID = D.CustomTemplateID
INNER JOIN #DelegateIDs X ON N',' + REPLACE(TPM.ProcessManagers, N' ', N'') + N',' LIKE N'%,' + CAST(X.ID AS NVARCHAR(20)) + N',%'
WHERE ISNULL(TPM.ProcessManagers, N'') <> N''
";
        }

        private static string GetDropTempTablesSql()
        {
            var sb = new StringBuilder();
            foreach (string table in new[] { "#Items", "#Templates", "#DelegateIDs", "#ProcessManagers", "#CustomFields", "#TempDocChildren", "#TempDocRights", "#TempDocPrincipals", "#ParentItems", "#ParentItemFields" })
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
            int days = SettingsModal.Modal.GetServerSettings("CloseToDueDateDays", 1);
            return @",CASE
		WHEN I.Status = " + OnTimeStatusClose + @" THEN " + OnTimeStatusClose + @"
		WHEN I.DueDate IS NULL THEN " + OnTimeStatusOnTime + @"
		WHEN I.DueDate < GETDATE() THEN " + OnTimeStatusLate + @"
		WHEN I.DueDate < DATEADD(DAY, " + days.ToString(CultureInfo.InvariantCulture) + @", GETDATE()) THEN " + OnTimeStatusCloseToDueDate + @"
		ELSE " + OnTimeStatusOnTime + @"
	END";
        }

        /// <summary>The parent items of the items (@UserID's own status on them); all of them for an administrator.</summary>
        private string GetDocParentItemsSql(bool isAdmin, string archiveDB)
        {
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
            if (!systemFields.Add(name))
            {
                return sb;
            }
            archiveDB = SafeDbPrefix(archiveDB);
            switch (name)
            {
                case "Subject":
                    if (!hasSubject)
                    {
                        sb.ColumnsSql = "\r\n    ,D.Subject";
                    }
                    break;
                case "DueDate":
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
                    if (!systemFields.Contains("#UserDocPrincipal"))
                    {
                        systemFields.Add("#UserDocPrincipal");
                        sb.FromSql = "\r\nLEFT JOIN " + archiveDB + "dbo.ABDocPrincipals (NOLOCK) UDP ON UDP.DocID = D.DocID AND UDP.PrincipalID = @DelegateID";
                    }
                    sb.ColumnsSql = name == "StatusDate"
                        ? "\r\n    ,UDP.StatusDate"
                        : "\r\n    ,CASE WHEN UDP.UserStatus = " + OnTimeStatusClose + " THEN UDP.StatusDate ELSE NULL END AS EndDate";
                    break;
            }
            return sb;
        }

        /// <summary>The view's conditions as "WHERE (…)" over the items' inner select I (empty when there are none).</summary>
        private SqlBuilder GetConditionsSql(QueryItem queryItem)
        {
            var sb = new SqlBuilder();
            if (queryItem == null || queryItem.Conditions == null)
            {
                return sb;
            }
            var where = new StringBuilder();
            foreach (ConditionBase conditionBase in queryItem.Conditions)
            {
                var condition = conditionBase as Condition;
                if (condition == null || string.IsNullOrWhiteSpace(condition.Field))
                {
                    continue;
                }
                string conditionSql = GetConditionSql(condition, SafeDbPrefix(queryItem.ArchiveDB));
                if (conditionSql == null)
                {
                    Log.Debug("GetConditionsSql, condition on an unknown field ignored: " + condition.Field);
                    continue;
                }
                if (where.Length > 0)
                {
                    where.Append(string.Equals(condition.AndOr, "OR", StringComparison.OrdinalIgnoreCase) ? "\r\n    OR " : "\r\n    AND ");
                }
                where.Append(conditionSql);
            }
            if (where.Length > 0)
            {
                sb.WhereSql = "WHERE (" + where + ")\r\n";
            }
            return sb;
        }

        private static readonly Dictionary<string, string> ConditionColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "DocID", "X.DocID" },
            { "Status", "X.Status" },
            { "TemplateName", "ISNULL(X.CustomTemplateID, 0)" },
            { "TemplateID", "ISNULL(X.CustomTemplateID, 0)" },
            { "Template", "ISNULL(X.CustomTemplateID, 0)" },
            { "DocType", "X.DocType" },
            { "Subject", "X.Subject" },
            { "From", "X.FromUser" },
            { "CreatedBy", "X.CreatedBy" },
            { "CreatedByDelegate", "X.CreatedByDelegate" },
            { "Priority", "X.[Priority]" },
            { "CreatedOn", "X.CreatedOn" },
            { "ModifiedOn", "X.ModifiedOn" },
            { "StartDate", "X.StartDate" },
            { "PublishedDate", "X.PublishedDate" },
            { "Reference", "X.Reference" },
        };

        private string GetConditionSql(Condition condition, string archiveDB)
        {
            var values = (condition.Values ?? new List<string>())
                .SelectMany(v => (v ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
            string op = (condition.Operator ?? "=").Trim().ToUpperInvariant();
            string docRef = condition.ParentItem ? "DC.ParentID" : "I.DocID";
            string sql;
            long fieldID;
            if (long.TryParse(condition.Field, NumberStyles.Integer, CultureInfo.InvariantCulture, out fieldID))
            {
                string column = AllNumbers(values) ? (values.Any(v => v.Contains(".")) ? "CF.FloatValue" : "CF.IntValue") : AllDates(values) ? "CF.DateValue" : "CF.StringValue";
                string compare = GetCompareSql(column, op, values);
                if (column == "CF.IntValue" && (op == "=" || op == "IN") && values.Count > 0)
                {
                    // multi lookup and multi user fields keep their ids in StringValue
                    compare = "(" + compare + " OR EXISTS (SELECT TOP (1) 1 FROM dbo.GetNewStringArrayEx(CF.StringValue, ',') A WHERE A.Item IN (" +
                        string.Join(",", values.Select(v => "N'" + EscapeSqlLiteral(v) + "'")) + ")))";
                }
                sql = "EXISTS (SELECT TOP (1) 1 FROM " + archiveDB + "dbo.ABCustomFields (NOLOCK) CF WHERE CF.DocID = " + docRef +
                    " AND CF.FieldID = " + fieldID.ToString(CultureInfo.InvariantCulture) + " AND " + compare + ")";
            }
            else
            {
                string column;
                if (!ConditionColumns.TryGetValue(condition.Field, out column))
                {
                    return null;
                }
                sql = "EXISTS (SELECT TOP (1) 1 FROM " + archiveDB + "dbo.ABDocs (NOLOCK) X WHERE X.DocID = " + docRef + " AND " + GetCompareSql(column, op, values) + ")";
            }
            if (condition.ParentItem)
            {
                sql = "EXISTS (SELECT TOP (1) 1 FROM " + archiveDB + "dbo.ABDocChildren (NOLOCK) DC WHERE DC.ChildID = I.DocID AND " + sql + ")";
            }
            return sql;
        }

        private static string GetCompareSql(string column, string op, List<string> values)
        {
            switch (op)
            {
                case "ISEMPTY":
                case "IS NULL":
                case "EMPTY":
                    return "(" + column + " IS NULL OR CAST(" + column + " AS NVARCHAR(MAX)) = N'')";
                case "ISNOTEMPTY":
                case "IS NOT NULL":
                case "NOTEMPTY":
                    return "(" + column + " IS NOT NULL AND CAST(" + column + " AS NVARCHAR(MAX)) <> N'')";
            }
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
                    return "(" + column + " IS NULL OR " + column + " NOT IN (" + string.Join(",", values.Select(ToSqlLiteral)) + "))";
                case ">":
                case "<":
                case ">=":
                case "<=":
                    return column + " " + op + " " + ToSqlLiteral(values[0]);
                case "LIKE":
                case "CONTAINS":
                    return "CAST(" + column + " AS NVARCHAR(MAX)) LIKE N'%" + EscapeLike(values[0]) + "%'";
                case "STARTSWITH":
                    return "CAST(" + column + " AS NVARCHAR(MAX)) LIKE N'" + EscapeLike(values[0]) + "%'";
                case "BETWEEN":
                    return column + " BETWEEN " + ToSqlLiteral(values[0]) + " AND " + ToSqlLiteral(values[values.Count > 1 ? 1 : 0]);
                default:
                    return values.Count == 1 ? column + " = " + ToSqlLiteral(values[0]) : column + " IN (" + string.Join(",", values.Select(ToSqlLiteral)) + ")";
            }
        }

        private static bool AllNumbers(List<string> values)
        {
            decimal d;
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
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
            {
                return FormatSqlInteger(l);
            }
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
            {
                return d.ToString(CultureInfo.InvariantCulture);
            }
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                return "'" + dt.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "'";
            }
            return "N'" + EscapeSqlLiteral(value) + "'";
        }

        private static string EscapeLike(string value)
        {
            return EscapeSqlLiteral(value).Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
        }
    }
}
