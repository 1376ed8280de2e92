/*
 * Builds the SQL text for the managers grid. GetManagersDataQuery and GetManagersItemsDataQuery
 * each join a prefix, the WHERE text from GetConditionsSql and a suffix. GetColumnsSql sorts the
 * view's columns and grouping into field-ID lists. It then writes one long batch that refers to
 * the temp tables #Items, #ProcessManagers and, when selectByIDs is set, #Ids; these must exist
 * earlier in the same session. The batch builds its own temp tables in a set order and returns
 * result sets for custom fields, lookup values, parent items, document users, creators and
 * quick-doc flags. GetTrackedFieldsSQL adds a change-tracking query at the end.
 */
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using Newtonsoft.Json;
using SelraNia.Common;
using SelraNia.Shared.Web.Common;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Views;
using NetSqlAzMan.Utility;
using NPoco;
using NPoco.Expressions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.UI;
using SelraNia.Shared.JobScheduler;
using Microsoft.AspNet.SignalR;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Shared.Resources;

namespace SelraNia.Server.Logic
{
    public partial class GridLogic : BaseModal
    {
        #region Managers
        /// <summary>
        /// Only WhereSql from the condition builder is used here. It must sit between the prefix
        /// and the suffix, and isTreeView and DocIDs go only to the suffix builder.
        /// </summary>
        public string GetManagersDataQuery(QueryItem queryItem, bool isTreeView, List<long> DocIDs = null)
        {
            Log.Debug("Entering GetManagersDataQuery");

            SqlBuilder sb = GetConditionsSql(queryItem);
            string Sql = GetManagersPrefixSqlString(queryItem);

            Sql += sb.WhereSql;
            Sql += GetManagersSuffixSqlString(isTreeView, DocIDs);

            Log.Debug("Exiting GetManagersDataQuery SQL: " + Sql);

            return Sql;
        }
        /// <summary>
        /// Same prefix, WHERE and suffix pattern as GetManagersDataQuery, but the suffix takes no
        /// arguments.
        /// </summary>
        public string GetManagersItemsDataQuery(QueryItem queryItem)
        {
            Log.Debug("Entering GetManagersItemsDataQuery");

            SqlBuilder sb = GetConditionsSql(queryItem);
            string Sql = GetManagersItemsPrefixSqlString(queryItem);

            Sql += sb.WhereSql;

            Sql += GetManagersItemsSuffixSqlString();

            Log.Debug("Exiting GetManagersItemsDataQuery SQL: " + Sql);

            return Sql;
        }
        #endregion

        #region Columns
        /// <summary>
        /// ColumnsSql and FromSql collect system-field pieces from GetSystemFieldSql, and SuffixSql
        /// holds the batch. selectByIDs makes #CustomFields join #Ids instead of #Items, and
        /// isTreeView adds DISTINCT to the document-users select.
        /// </summary>
        private SqlBuilder GetColumnsSql(ViewItem viewItem, bool hasSubject, bool selectByIDs = false, bool isTreeView = false)
        {
            // Child custom-field IDs, parent custom-field IDs, and named parent columns that
            // GetSqlStringForParentItems resolves later.
            List<string> lngColumnsIDs = new List<string>();
            List<string> lngParentColumnsIDs = new List<string>();
            List<string> strColumnsIDs = new List<string>();

            // GetSystemFieldSql fills this by ref. Later, "From" decides whether #ProcessManagers
            // rows are unioned into document users, and "CC" decides whether AccessRight 3 rows
            // are kept.
            HashSet<string> systemFields = new HashSet<string>();

            List<ColumnItem> viewItemColumnsList = this.GetColumnsListFromView(viewItem);
            SqlBuilder sbCol = new SqlBuilder();

            foreach (ColumnItem col in viewItem.Columns)
            {
                // FieldID -1 means the column is not a numeric custom field. Custom-type ones are
                // kept by Name as parent columns, except Comments and Activities, which are
                // dropped. Every other -1 column is a system field whose SQL pieces are appended.
                if (col.FieldID == -1)
                {
                    if (col.Type == ColumnEnum.Custom)
                    {
                        if (col.Name != "Comments" && col.Name != "Activities")
                        {
                            strColumnsIDs.Add(col.Name);
                        }
                        continue;
                    }

                    SqlBuilder sbSystemFieldSql = GetSystemFieldSql(col, viewItem.Query.ArchiveDB, viewItem.Query.IgnorePermissions, ref systemFields, hasSubject);

                    sbCol.ColumnsSql += sbSystemFieldSql.ColumnsSql;
                    sbCol.FromSql += sbSystemFieldSql.FromSql;
                }
                else if (col.Type == ColumnEnum.Custom)
                {
                    // A custom-type column with a real FieldID is read from the parent document,
                    // so its ID only goes into the parent list.
                    lngParentColumnsIDs.Add(col.FieldID.ToString());
                }
                else
                {
                    lngColumnsIDs.Add(col.FieldID.ToString());
                }
            }

            // Get column id's for grouping
            string strGroupingColumnID = string.Empty;

            // Grouping values are split on '_' and the last part is taken as the column.
            // "ParentItem_123" adds 123 to both the parent and child lists. "Field_45" adds 45 to
            // the child list only. "ParentItem_Subject" adds Subject to the named list if it is
            // not there already. Values with no underscore are skipped.
            foreach (GroupingItem groupingItem in viewItem.Query.Grouping)
            {
                if (groupingItem.Grouping == null || groupingItem.Grouping == "NoGrouping" || groupingItem.Grouping == "ParentItem_NoGrouping")
                {
                    continue;
                }

                string[] str = groupingItem.Grouping.Split('_');

                if (str.Length <= 1)
                {
                    continue;
                }

                // Get column id
                strGroupingColumnID = str[str.Length - 1];

                // Try to parse to int
                int lngGroupingColumnID;
                if (int.TryParse(strGroupingColumnID, out lngGroupingColumnID))
                {
                    if (str[0] == "ParentItem")
                    {
                        lngParentColumnsIDs.Add(strGroupingColumnID);
                    }
                    lngColumnsIDs.Add(strGroupingColumnID);
                }
                else if (str[0] == "ParentItem" && !strColumnsIDs.Contains(strGroupingColumnID))
                {
                    strColumnsIDs.Add(strGroupingColumnID);
                }
            }

            // A "-1" placeholder keeps each IN (...) list non-empty, so the SQL still parses when
            // no field of that kind was requested.
            if (lngColumnsIDs.Count == 0)
            {
                lngColumnsIDs.Add("-1");
            }

            if (lngParentColumnsIDs.Count == 0)
            {
                lngParentColumnsIDs.Add("-1");
            }

            // Builds the principal predicate used on ABDocRights and ABDocPrincipals. For
            // Employees [5, 7, -1], the join uses the whole list, giving " IN
            // (5,7,-1,@DelegateID)". A null list, an empty list, or one with no positive value
            // falls back to " = @DelegateID".
            var employees = string.Empty;
            if (viewItem.Query.Employees != null && viewItem.Query.Employees.Count > 0)
            {
                var employeeIds = viewItem.Query.Employees.Where(x => x > 0).ToList();
                if(employeeIds.Count > 0)
                {
                    employees = string.Join(",", viewItem.Query.Employees);
                }

                if (viewItem.Query.Employees.Contains(-1) && !string.IsNullOrEmpty(employees))
                {
                    employees += ",@DelegateID";
                }
            }

            if (string.IsNullOrEmpty(employees))
            {
                employees = " = @DelegateID";
            }
            else
            {
                employees = " IN ("+ employees + ")";
            }

            // #CustomFields holds child field rows with data type and principal name. Lookup keys
            // and values come per type: 5 single lookup, 6 comma-split multi lookup, 7 users, 10
            // attachments, each from ABLookupValues or ABListValues. #TempDocChildren maps items
            // to parents; #TempDocRights keeps parent rights, then drops AccessRight 3.
            // #ParentItemFields turns every type into nvarchar Value and Key. Result sets come
            // back in statement order, so any added or moved SELECT shifts the position of every
            // later one.
            sbCol.SuffixSql +=
                @"

    SELECT CF.*, P.PrincipalName, F.DataType
	INTO #CustomFields
    FROM " + viewItem.Query.ArchiveDB + @"dbo.ABCustomFields (NOLOCK) CF
	INNER JOIN " + (selectByIDs ? " #Ids" : " #Items") + @" I  ON CF.DocID = I.DocID 
	INNER JOIN dbo.ABFields (NOLOCK) F ON F.FieldID = CF.FieldID
	INNER JOIN dbo.ABPrincipals (NOLOCK) P ON P.PrincipalID = CF.PrincipalID
	WHERE CF.FieldID IN (" + string.Join(", ", lngColumnsIDs.ToArray()) + @")
	
    SELECT DISTINCT * FROM #CustomFields

    SELECT DISTINCT FL.*
    FROM #CustomFields CF
    INNER JOIN ABFieldList FL ON FL.FieldID = CF.FieldID
	
	SELECT DISTINCT CF.DocID, CF.PrincipalID, CF.FieldID, CF.IntValue AS [Key], LV.LookupValue AS [Value]
	FROM #CustomFields CF
	INNER JOIN ABLookupValues LV ON LV.LookupID = CF.IntValue
	WHERE DataType = 5
	
    SELECT DISTINCT CF.DocID, CF.PrincipalID, CF.FieldID, CF.IntValue AS [Key], LV.LookupValue AS [Value]
	FROM #CustomFields CF
	INNER JOIN ABListValues LV ON LV.LookupID = CF.IntValue
	INNER JOIN ABFieldList FL ON FL.FieldID = CF.FieldID
	WHERE DataType = 5

	SELECT DISTINCT CF.DocID, CF.PrincipalID, CF.FieldID, LV.LookupID AS [Key], LV.LookupValue AS [Value]
	FROM #CustomFields CF
	CROSS APPLY dbo.GetNewStringArrayEx(CF.StringValue, ',') A
	INNER JOIN ABLookupValues LV ON LV.LookupID = A.Item
	WHERE DataType = 6

    SELECT DISTINCT CF.DocID, CF.PrincipalID, CF.FieldID, LV.LookupID AS [Key], LV.LookupValue AS [Value]
	FROM #CustomFields CF
	CROSS APPLY dbo.GetNewStringArrayEx(CF.StringValue, ',') A
	INNER JOIN ABListValues LV ON LV.LookupID = A.Item
	INNER JOIN ABFieldList FL ON FL.FieldID = CF.FieldID
	WHERE DataType = 6
	
	SELECT DISTINCT CF.DocID, CF.PrincipalID, CF.FieldID, P.PrincipalID AS [Key], P.PrincipalName AS [Value]
	FROM #CustomFields CF
	CROSS APPLY dbo.GetNewStringArrayEx(CF.StringValue, ',') A
	INNER JOIN ABPrincipals P ON P.PrincipalID = A.Item
    WHERE DataType = 7 AND CF.StringValue != ''

SELECT DISTINCT CF.DocID, CF.PrincipalID, CF.FieldID, attachments.AttachID AS [Key], attachments.Name AS [Value]
	FROM #CustomFields CF
	CROSS APPLY dbo.GetNewStringArrayEx(CF.StringValue, ',') A
	INNER JOIN ABAttachments attachments ON attachments.AttachID = A.Item
    WHERE DataType = 10 AND CF.StringValue != '' 


    SELECT DC.ChildID, DC.ParentID, DC.ParentSubject, D.CustomTemplateID, D.Status, D.DocType
    INTO #TempDocChildren
    FROM #Items I
    INNER JOIN ABDocChildren (NOLOCK) DC ON DC.ChildID = I.DocID
    INNER JOIN dbo.ABDocs (NOLOCK) D ON D.DocID = DC.ParentID
    
    SELECT DR.* 
    INTO #TempDocRights
    FROM #TempDocChildren DC
    INNER JOIN (
		SELECT *
		FROM #ProcessManagers
		UNION
		SELECT DR.DocID, DR.PrincipalID, DR.AccessRight, DR.SortIndex ,ISNULL(PM.IsProcessManager , 0)
		FROM " + viewItem.Query.ArchiveDB + @"[dbo].[ABDocRights] DR
		LEFT JOIN #ProcessManagers PM ON PM.DocID = DR.DocID and PM.PrincipalID = DR.PrincipalID
		WHERE DR.PrincipalID " + employees + @" AND
		DR.AccessRight != 1 OR (DR.AccessRight = 1 AND (PM.IsProcessManager IS NULL or PM.IsProcessManager = 0))
    ) AS DR ON DR.DocID = DC.ParentID
    --INNER JOIN #DelegateIDs P ON P.ID = DR.PrincipalID
    
    DELETE FROM #TempDocRights WHERE AccessRight = 3
    
    SELECT DP.* 
    INTO #TempDocPrincipals
    FROM #TempDocChildren DC
    INNER JOIN ABDocPrincipals DP ON DP.DocID = DC.ParentID
    --INNER JOIN #DelegateIDs P ON P.ID = DP.PrincipalID
	WHERE DP.PrincipalID " + employees + @"

	SELECT DISTINCT
		DC.ChildID
		,DC.ParentID AS DocID
		,DC.ParentSubject AS [Subject]
		,DC.CustomTemplateID AS TemplateID
        ,DP.UserStatus
		,DC.Status
        ,DC.DocType
	INTO #ParentItems
	FROM #TempDocChildren (NOLOCK) DC
    LEFT JOIN #TempDocRights (NOLOCK) DR ON DR.DocID = DC.ParentID
    LEFT JOIN #TempDocPrincipals (NOLOCK) DP ON DP.DocID = DC.ParentID --AND DP.PrincipalID = DR.PrincipalID

	SELECT
		PI.ChildID
		,PI.DocID
		,PI.[Subject]
		,PI.TemplateID
        ,PI.UserStatus
        ,PI.Status
        ,PI.DocType
	FROM #ParentItems PI

	SELECT DISTINCT
		CF.DocID	
		,CAST(CF.FieldID AS NVARCHAR(MAX)) AS FieldID
		,P.PrincipalID
		,P.PrincipalName	
		,CASE
			WHEN F.DataType = 1 THEN LTRIM(STR(CF.IntValue)) COLLATE DATABASE_DEFAULT --int
			WHEN F.DataType = 2 THEN CONVERT(VARCHAR(19), CF.DateValue, 120) COLLATE DATABASE_DEFAULT --date
			WHEN F.DataType = 3 THEN CAST(CAST(CF.FloatValue AS DECIMAL(38, 2)) AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT --long
			WHEN F.DataType = 4 OR F.DataType = 10 THEN CAST(CF.StringValue AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT --string & attachments
			WHEN F.DataType = 5 THEN CASE 
				WHEN FL.ListID IS NULL THEN (SELECT P.LookupValue FROM dbo.ABLookupValues P WHERE P.LookupID = CF.IntValue) 
				ELSE (SELECT P.LookupValue FROM dbo.ABListValues P WHERE P.LookupID = CF.IntValue) 
			END COLLATE DATABASE_DEFAULT --Lookup
			WHEN F.DataType = 6 THEN CASE 
				WHEN FL.ListID IS NULL THEN dbo.GetLookupValuesCustomField(CF.StringValue) 
				ELSE dbo.GetLookupValuesCustomFieldFromList(CF.StringValue) 
			END COLLATE DATABASE_DEFAULT --MultiLookup
			WHEN F.DataType = 7 THEN dbo.GetUserNamesCustomField(CF.StringValue) COLLATE DATABASE_DEFAULT --MultiUser
		END AS Value
		,CASE
			WHEN F.DataType = 5 THEN LTRIM(STR(CF.IntValue)) COLLATE DATABASE_DEFAULT
			WHEN F.DataType IN(6,7) THEN CAST(CF.StringValue AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT
            WHEN F.DataType = 4 AND F.Extra = '1' THEN CAST(CF.Extra AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT --Rich text
		END AS [Key]
        ,CF.IsManualCalc
        ,CF.PropertiesJSON
    INTO #ParentItemFields
	FROM " + viewItem.Query.ArchiveDB + @"dbo.ABCustomFields (NOLOCK) CF
	INNER JOIN dbo.ABFields (NOLOCK) F ON F.FieldID = CF.FieldID
	INNER JOIN dbo.ABPrincipals (NOLOCK) P ON P.PrincipalID = CF.PrincipalID
    LEFT JOIN dbo.ABFieldList FL ON FL.FieldID = CF.FieldID
	WHERE CF.FieldID IN (" + string.Join(", ", lngParentColumnsIDs.ToArray()) + @") AND
	EXISTS (SELECT TOP (1) 1 FROM #ParentItems PI WHERE PI.DocID = CF.DocID)";

                // GetSqlStringForParentItems extends three strings for each named column: the
                // outer select list over #ParentItems, the joins, and the UNPIVOT column list. The
                // shared fields dictionary is passed through all calls, and the delimiter turns to
                // ", " once the UNPIVOT list has content.
                if (strColumnsIDs.Count > 0)
                {
                    Dictionary<string, bool> fields = new Dictionary<string, bool>();

                    string strSelect = "";
                    string strDelimiter = "";
                    string strJoin = "";
                    string strOutSelect = "";

                    foreach (string item in strColumnsIDs)
                    {
                        GetSqlStringForParentItems(item, ref fields, ref strOutSelect, ref strJoin, ref strSelect, strDelimiter, viewItem.Query.ArchiveDB);

                        if (!string.IsNullOrEmpty(strSelect))
                        {
                            strDelimiter = ", ";
                        }
                    }

                    if (!string.IsNullOrEmpty(strSelect))
                    {
                        // Because the preceding SELECT ... INTO #ParentItemFields is still open,
                        // UNION ALL adds these unpivoted rows to that table. Each row must supply
                        // the same eight columns: PrincipalID 0, empty name, null Key,
                        // IsManualCalc 0 and null PropertiesJSON.
                        sbCol.SuffixSql += @"
    UNION ALL
	SELECT DISTINCT
		Unpvt.DocID
		,Unpvt.FieldID
		,0
		,''
		,Unpvt.Value
		,null
		,0
        ,NULL
		FROM
		(
			SELECT 
			PI.DocID" + strOutSelect + @"
			FROM #ParentItems PI" + strJoin + @"
        ) Temp
        UNPIVOT
        (
			Value FOR FieldID IN (" + strSelect + @")
		) AS Unpvt";
                    }

                    // Adds a child count for every parent in ABDocChildren, not only those in
                    // #ParentItems, stored as text under FieldID 'SubItems'.
                    if (strColumnsIDs.Contains("SubItems"))
                    {
                        sbCol.SuffixSql += @"
		UNION ALL
		SELECT P.DocID, N'SubItems', 0, '' ,CAST(COUNT(*) AS NVARCHAR(MAX)) , null, 0, ''
		FROM dbo.ABDocChildren DC JOIN ABDocs P ON  DC.ParentID = P.DocID
		GROUP BY P.DocID";
                    }

                    // Runs only when named parent columns exist. Rows labelled 'DocIDValue' are
                    // relabelled 'DocID' after the table is filled.
                    sbCol.SuffixSql += @"

    UPDATE #ParentItemFields
	SET FieldID = 'DocID'
	WHERE FieldID = 'DocIDValue'";
                }

                // Returns document users: the rights rows for each item with the principal's name.
                // Status comes from the user's own UserStatus when present, otherwise from the
                // item's status, mapped through LUDocs_Status.
                sbCol.SuffixSql += @"

	SELECT * FROM #ParentItemFields

    -- Doc users
    SELECT " + (isTreeView ? "DISTINCT " : "") + @"DR.DocID, DR.PrincipalID, P.PrincipalName, AccessRight, S.GridStatus AS Status, DR.SortIndex
	FROM #Items I
	INNER JOIN (
        " + (systemFields.Contains("From") ? @"SELECT *
        FROM #ProcessManagers
        UNION
        " : "") + @"SELECT DR.DocID, DR.PrincipalID, DR.AccessRight, DR.SortIndex ,ISNULL(PM.IsProcessManager, 0) AS IsProcessManager
        FROM " + viewItem.Query.ArchiveDB + @"[dbo].[ABDocRights] DR
        LEFT JOIN #ProcessManagers PM ON PM.DocID = DR.DocID and PM.PrincipalID = DR.PrincipalID
        ";

                // rightsList always holds 1 and 2, and 3 is added only for CC. rightsCondition
                // also ORs in AccessRight 1 rows that are not process managers. With CC requested,
                // this yields "IN (1,2,3) OR (DR.AccessRight = 1 AND ...)".
                string rightsList = "", rightsCondition = "", comma = "";

                rightsList += comma + "1";
                comma = ",";

                rightsCondition += " OR (DR.AccessRight = 1 AND (PM.IsProcessManager IS NULL or PM.IsProcessManager = 0))";

                rightsList += comma + "2";
                comma = ",";

                // Without a CC column, AccessRight 3 rows do not join here, which matches the
                // DELETE applied to parent rights.
                if (systemFields.Count > 0 && systemFields.Contains("CC"))
                {
                    rightsList += comma + "3";
                    comma = ",";
                }

                // Next come creator, delegate, sender and template names for items and parents.
                // Inner joins on the principals drop any document whose principal row is missing.
                // IsQuickDoc is 1 only for DocType 2 when the properties text contains that exact
                // setting string, so any change in spacing or case won't match.
                sbCol.SuffixSql += @"WHERE DR.AccessRight IN (" + rightsList + @")" + rightsCondition + @"
    ) AS DR ON DR.DocID = I.DocID
    INNER JOIN ABPrincipals P ON P.PrincipalID = DR.PrincipalID
    LEFT JOIN ABDocPrincipals DP ON DP.DocID = DR.DocID AND DP.PrincipalID = DR.PrincipalID
    INNER JOIN LUDocs_Status S ON S.Status = ISNULL(DP.UserStatus, I.Status)
	--ORDER BY DR.SortIndex

    SELECT 
        D.DocID, 
        D.CreatedBy AS CreatedByID, 
        PCB.PrincipalName AS CreatedBy, 
        D.CreatedByDelegate AS CreatedByDelegateID, 
        PCBD.PrincipalName AS CreatedByDelegate, 
        D.FromUser AS FromID,
        PF.PrincipalName AS [From], 
        T.TemplateID,
        T.Name AS TemplateName
	FROM " + viewItem.Query.ArchiveDB + @"dbo.ABDocs D
	INNER JOIN ABPrincipals PCB ON PCB.PrincipalID = D.CreatedBy
	INNER JOIN ABPrincipals PCBD ON PCBD.PrincipalID = D.CreatedByDelegate
    INNER JOIN ABPrincipals PF ON PF.PrincipalID = D.FromUser
    LEFT JOIN ABTemplates T ON T.TemplateID = D.CustomTemplateID
	WHERE D.DocID IN (SELECT DocID FROM #Items) OR D.DocID IN (SELECT DocID FROM #ParentItems)

    SELECT 
        D.DocID,
        CASE WHEN D.DocType = 2 THEN
            CASE WHEN CHARINDEX(N'<Setting Name=""isquickdoc"">True</Setting>', (ISNULL(D.properties,N''))) != 0 THEN 1
            ELSE 0
        END ELSE 0 END AS IsQuickDoc
    FROM " + viewItem.Query.ArchiveDB + @"dbo.ABDocs D
    WHERE D.DocID IN (SELECT DocID FROM #Items)
";
                // Tracked changes go last, so their result set, when present, comes after the
                // IsQuickDoc set.
                if (viewItem.TrackedFieldIDs != null && viewItem.TrackedFieldIDs.Count > 0)
                {
                    sbCol.SuffixSql += GetTrackedFieldsSQL(viewItem.TrackedFieldIDs);
                }
                return sbCol;
        }

        /// <summary>
        /// Numeric entries become custom FieldIDs written as numbers. All other entries are matched
        /// as FieldName with FieldID -1, quoted as N'...' with single quotes doubled. ["12",
        /// "Status", "34"] gives "TC.FieldID IN (12,34) OR (TC.FieldID = -1 AND FieldName IN
        /// (N'Status'))". A null entry fails to parse and becomes N''.
        /// </summary>
        private string GetTrackedFieldsSQL(List<string> trackedFieldIDs)
        {
            List<long> customFieldIDs = new List<long>();
            List<string> systemFieldNames = new List<string>();

            trackedFieldIDs.ForEach(idString => {
                long id;
                if (long.TryParse(idString, out id))
                {
                    customFieldIDs.Add(id);
                }
                else
                {
                    systemFieldNames.Add(idString);
                }

            });
            
            // The WHERE is left open here and filled by the two branches below. The only caller
            // passes a non-empty list, so at least one branch is always added.
            string query = @"

    --Tracked field
    SELECT TC.*
	FROM ABTrackChanges TC
	INNER JOIN #Items I ON I.DocID = TC.DocID
	WHERE ";

            if (customFieldIDs.Count > 0)
            {
                query += "TC.FieldID IN (" + string.Join(",", customFieldIDs) + ")";
            }

            if (systemFieldNames.Count > 0)
            {
                if (customFieldIDs.Count > 0)
                {
                    query += " OR ";
                }
                query += "(TC.FieldID = -1 AND FieldName IN (" + string.Join(",", systemFieldNames.Select(x => "N'" + (x ?? string.Empty).Replace("'", "''") + "'")) + "))";
            }

            query += @"
";

            return query;
        }
        #endregion
    }
}
