/*
 * Builds the T-SQL text that selects the documents shown in a grid view, and provides helpers that
 * inspect a view's columns to decide which extra data must be loaded. BasePrivateSql concatenates
 * a batch that puts one row per visible document into the temp table #Items, choosing joins and
 * filters from the view's query settings. It passes the archive prefix through SafeDbPrefix, takes
 * date and search conditions from GetMainFilter, and appends to the caller's SqlBuilder WHERE
 * text. The generated SQL reads #DelegateIDs and, depending on the flags, #Ids, #ProcessManagers
 * and an existing #Items. It also uses parameters such as @TemplateID, @PrincipalID, @DocType,
 * @StartDate, @EndDate and @SearchStr, which the caller must create and bind.
 */
using System;
using System.Linq;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Resources;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using NetSqlAzMan;
using SelraNia.Shared.Web.Common.Entities.Forms;
using SelraNia.Shared.Web.Common.Entities.Templates;
using ICSharpCode.SharpZipLib.Zip;

namespace SelraNia.Server.Logic
{
    public partial class GridLogic : BaseModal
    {
        /// <summary>
        /// Passes null or empty through unchanged. Otherwise the prefix must consist only of
        /// segments that each end in a dot, where a segment is a bracketed name or word characters.
        /// For example, "ArchiveDB." passes and yields "ArchiveDB.dbo.ABDocs", while "ArchiveDB"
        /// with no trailing dot throws ArgumentException.
        /// </summary>
        static string SafeDbPrefix(string prefix)
        {
            if (string.IsNullOrEmpty(prefix) || Regex.IsMatch(prefix, @"^((\[[^\]\r\n]+\]|\w+)?\.)+$"))
                return prefix;
            throw new ArgumentException("Invalid archive database prefix.", nameof(prefix));
        }

        /// <summary>
        /// The default call returns a full batch that declares the chart-type variables, builds
        /// #Templates and selects into a new #Items. With isSubItemsSql it instead returns an
        /// INSERT into the existing #Items for children of rows already there, so the first pass
        /// must run before it. isTreeView changes the column list and skips most filters. A
        /// non-null ids list restricts the rows to those in #Ids.
        /// </summary>
        static string BasePrivateSql(long delegateID, ViewItem viewItem, SqlBuilder conditionSql, String additionalSql, bool isTreeView = false, bool isSubItemsSql = false, List<Int64> ids = null)
        {
            string sql = "";
            string archiveDB = SafeDbPrefix(viewItem.Query.ArchiveDB);
            if (!isSubItemsSql)
            {
                // The @@ variables hold the ChartType codes used below. #Templates holds the
                // distinct IDs parsed from the comma-separated @TemplateID parameter.
                sql += @"
DECLARE @@TaskFormMeAndToMe BIGINT = 0
DECLARE @@TaskFormMe BIGINT = 1
DECLARE @@TaskToMe BIGINT = 3

--Get Allowed Templates
SELECT DISTINCT Item AS TemplateID
INTO #Templates 
FROM dbo.GetNewLongArrayEx(@TemplateID,',')
    
";
            }
            // The sub-items pass appends to the #Items table created by the first pass, so its
            // column list must match that pass's columns for the same isTreeView value.
            if (isSubItemsSql)
                sql += @"INSERT INTO #Items
";

            // Tree views add GridParentID as the first column and drop IsRead. DISTINCT collapses
            // the duplicate rows that arise when several delegate IDs hold rights on the same
            // document.
            sql += @"SELECT DISTINCT
    " + (isTreeView ? "I.ParentID AS GridParentID" + "\r\n    ," : "") + @" I.DocID
	,I.Status
	" + GetOnTimeStatusSqlCase() + @" AS OnTimeStatus
	,I.ChartType
	,I.FolderID
	" + (isTreeView ? "" : ",I.IsRead") + @"
";
            if (!isSubItemsSql)
                sql += @"INTO #Items
";


            // ChartType is 0 when the principal is admin and also TO or CC, 1 when admin only, and
            // 3 when TO or CC only. Tree views and IgnorePermissions always yield 0. Admin or CC
            // rows take the document-level GridStatus, while other rows take the per-user
            // GridStatus from DP.UserStatus.
            sql += @"FROM 
(
	SELECT 
        " + (isTreeView ? (isSubItemsSql ? "DC.ParentID" : "NULL AS ParentID") + "\r\n            ," : "") + @"D.DocID
		," + (isTreeView ? "0" : viewItem.Query.IgnorePermissions ? "@@TaskFormMeAndToMe" :
                @"CASE
			WHEN DR.IsAdmin = 1 AND (DR.IsTO = 1 OR DR.IsCC = 1) THEN @@TaskFormMeAndToMe
			WHEN DR.IsAdmin = 1 THEN @@TaskFormMe
			WHEN DR.IsTO = 1 OR DR.IsCC = 1 THEN @@TaskToMe
		END") + @" AS ChartType
		" + (viewItem.Query.IgnorePermissions ? ",S.GridStatus" :
                @",CASE
				WHEN (DR.IsCC = 1 OR DR.IsAdmin = 1) THEN DS.GridStatus
				ELSE US.GridStatus
			END") + @" AS Status
		,D.StartDate
		,ISNULL(M.DueDate,T.DueDate) AS DueDate
		" + (viewItem.Query.IgnorePermissions ? @",0 AS IsAdmin
		,0 AS IsTO
		,0 AS IsCC" :
                @",DR.IsAdmin
		,DR.IsTO
		,DR.IsCC") + @"
		,DP.FolderID
		" + (isTreeView ? "" : @",DP.IsRead");
            // With an ids list, the documents come only from #Ids, which the caller must have
            // filled.
            if (ids != null)
                sql += @"
FROM #Ids Ids
INNER JOIN " + archiveDB + @"dbo.ABDocs (NOLOCK) D ON D.DocID = Ids.DocID";
            else
                sql += @"
		FROM " + archiveDB + @"dbo.ABDocs (NOLOCK) D";


            // Tree views join document rights even when IgnorePermissions is set, so they are
            // still limited to documents the delegate IDs hold rights on.
            if (!viewItem.Query.IgnorePermissions || isTreeView)
            {
                // The pivot turns the AccessRight rows of each DocID, PrincipalID and
                // IsProcessManager group into columns [1], [2] and [3]. For example, rows with
                // rights 2 and 3 give [1] NULL, [2]=2 and [3]=3, which yields AccessRight 2,
                // IsAdmin 0, IsTO 1 and IsCC 1.
                sql += @"
		INNER JOIN 
		(
			SELECT 
				A.DocID
				,A.PrincipalID
				,A.IsProcessManager
				,CASE 
					WHEN A.[1] = 1 THEN 1
					WHEN A.[2] = 2 THEN 2
					WHEN A.[3] = 3 THEN 3
					ELSE 0
				END AS AccessRight
				,CASE 
					WHEN A.[1] = 1 THEN 1
					ELSE 0 
				END AS IsAdmin
				,CASE 
					WHEN A.[2] = 2 THEN 1
					ELSE 0 
				END AS IsTO
				,CASE 
					WHEN A.[3] = 3 THEN 1
					ELSE 0 
				END AS IsCC

			FROM
			(
				";
                // The #ProcessManagers union is used only when at least one template returned for
                // this delegate has a non-empty ProcessManagers value. Otherwise every right row
                // gets IsProcessManager 0.
                var templates = TemplateModal.Modal.GetTemplates(delegateID, false, false);
                var IsProcessManagersExists = templates.Templates.Where(t=> !string.IsNullOrEmpty(t.ProcessManagers)).Count() > 0;
                if (IsProcessManagersExists)
                {
                    // Right-1 rows already flagged as process-manager rows are dropped from
                    // ABDocRights, so the #ProcessManagers version of that row is used instead of
                    // both.
                    sql += @"SELECT DocID, PrincipalID, AccessRight, IsProcessManager
				FROM #ProcessManagers
				UNION
				SELECT DR.DocID, DR.PrincipalID, DR.AccessRight, ISNULL(PM.IsProcessManager , 0)
				FROM [dbo].[ABDocRights] DR
				LEFT JOIN #ProcessManagers PM ON PM.DocID = DR.DocID and PM.PrincipalID = DR.PrincipalID
				WHERE DR.AccessRight != 1 OR (DR.AccessRight = 1 AND (PM.IsProcessManager IS NULL or PM.IsProcessManager = 0))
            ";
                }
                else
                {
                    sql += @"SELECT DR.DocID, DR.PrincipalID, DR.AccessRight, 0 AS IsProcessManager
				FROM [dbo].[ABDocRights] DR
            ";
                }

                // The rights are kept only for principals listed in #DelegateIDs. The
                // DocPrincipals row is then matched on that same principal, so the folder and read
                // state belong to the delegate ID that holds the right.
                sql += @") DR
			PIVOT (AVG (DR.AccessRight) FOR DR.AccessRight IN ([1], [2], [3])) AS A
		) DR ON DR.DocID = D.DocID AND DR.PrincipalID IN
	    (
		    SELECT ID FROM #DelegateIDs
	    )
		LEFT JOIN " + archiveDB + @"dbo.ABDocPrincipals (NOLOCK) DP ON DP.DocID = D.DocID AND DP.PrincipalID = DR.PrincipalID	
		";
            }
            else
            {
                // Without permission checks, the folder and read state come from the creator's
                // DocPrincipals row. The INNER JOIN drops documents that have no such row.
                sql += @"
		INNER JOIN " + archiveDB + @"dbo.ABDocPrincipals (NOLOCK) DP ON DP.DocID = D.DocID AND DP.PrincipalID = D.CreatedBy
			";
            }
            // Sub-items are documents related as children of rows already in #Items, and their
            // tree parent is taken from ABDocChildren.
            if (isSubItemsSql)
                sql += @"INNER JOIN ABDocRelations DRS ON DRS.ChildID = D.DocID
        INNER JOIN #Items Temp ON Temp.DocID = DRS.ParentID
        INNER JOIN ABDocChildren DC ON DC.ChildID = D.DocID
        ";

            // The due date comes from the meeting row when there is one, and from the task row
            // otherwise.
            sql += @"LEFT JOIN " + archiveDB + @"dbo.ABTasks (NOLOCK) T ON T.DocID = D.DocID
		LEFT JOIN " + archiveDB + @"dbo.ABMeetings (NOLOCK) M ON M.DocID = D.DocID";


            // DS resolves the document's own status and US resolves the principal's UserStatus.
            // Both feed the Status CASE above.
            if (!viewItem.Query.IgnorePermissions)
            {
                sql += @"
        LEFT JOIN LUDocs_Status DS ON DS.Status = D.Status
		LEFT JOIN LUDocs_Status US ON US.Status = DP.UserStatus";
            }
            if (!isTreeView)
            {
                if (viewItem.Query.StringTypes != null)
                {
                    // When StringTypes is set, the documents must belong to an allowed template. A
                    // document with no custom template is matched as template 0.
                    sql += @"
        INNER JOIN #Templates TT ON TT.TemplateID = ISNULL(D.CustomTemplateID,0)";
                }
                if (!viewItem.Query.IgnorePermissions)
                {
                    // Documents in status 1 or 11 are kept only when their FromUser is one of the
                    // delegate IDs.
                    sql += @"
		WHERE (D.Status NOT IN(1, 11) OR D.FromUser IN
	    (
		    SELECT ID FROM #DelegateIDs
	    ))
        ";
                    if (viewItem.Query.DocType != 0)
                        sql += "AND D.DocType = @DocType\r\n\t\t";

                    sql += @"AND EXISTS (SELECT TOP (1) 1 FROM #DelegateIDs X WHERE X.ID = DR.PrincipalID)
		";
                    // Each role name is looked up in UserRolesDic. Unknown names are ignored, 0
                    // adds an entered-by condition, and any other number is mapped through
                    // RolesDic to a DR column name, adding each name only once.
                    if (viewItem.Query.UserRoles?.Count > 0)
                    {
                        string orSqlPart = "";
                        string enteredBy = "";
                        var sqlRoles = new List<String>();
                        viewItem.Query.UserRoles.ForEach(i =>
                        {
                            if (UserRolesDic.ContainsKey(i))
                            {
                                int num = UserRolesDic[i];
                                if (num == 0)
                                    enteredBy = @"D.CreatedByDelegate IN
    (
        SELECT ID FROM #DelegateIDs
    )";
                                else
                                {
                                    if (!sqlRoles.Contains(RolesDic[num]))
                                        sqlRoles.Add(RolesDic[num]);

                                }
                            }
                        });

                        if (sqlRoles.Count > 0)
                        {
                            string orFilter = "";
                            foreach (var item in sqlRoles)
                            {
                                // The IsAdmin role is narrowed by whether the From and/or Creator
                                // roles were also chosen. With both chosen, the condition becomes
                                // DR.IsAdmin = 1 AND (FromUser in delegates OR CreatedBy in
                                // delegates).
                                if (item == "IsAdmin")
                                {
                                    var roleStr = "";
                                    if (viewItem.Query.UserRoles.Contains("From"))
                                    {
                                        roleStr += @"D.FromUser IN
	(
		SELECT ID FROM #DelegateIDs
	)";

                                    }
                                    if (viewItem.Query.UserRoles.Contains("Creator"))
                                    {
                                        roleStr += (roleStr != "" ? " OR " : "") + @"D.CreatedBy IN
	(
		SELECT ID FROM #DelegateIDs
	)";

                                    }
                                    orSqlPart += orFilter + "(DR.IsAdmin = 1 AND (" + roleStr + "))";
                                }
                                else
                                    orSqlPart += orFilter + "DR." + item + " = 1";
                                // The separator is set after the first item, so the conditions are
                                // joined by OR with no leading OR.
                                orFilter = " OR ";
                            }
                        }
                        // The role conditions are ORed together inside a single AND group. For
                        // example, ProcessManager plus two roles mapped to IsTO and IsCC gives:
                        // AND ( DR.isprocessManager = 1 OR DR.IsTO = 1 OR DR.IsCC = 1 ).
                        if (!string.IsNullOrWhiteSpace(orSqlPart) || !string.IsNullOrWhiteSpace(enteredBy) || viewItem.Query.UserRoles.Contains("ProcessManager"))
                        {
                            sql += @"AND -- From 'Where i am in' in the view
		(
			" + (viewItem.Query.UserRoles.Contains("ProcessManager") ? " DR.isprocessManager = 1 " : "") + @"
			" + (viewItem.Query.UserRoles.Contains("ProcessManager") && (!string.IsNullOrWhiteSpace(orSqlPart) || !string.IsNullOrWhiteSpace(enteredBy)) ? "OR" : "") + @"
			" + orSqlPart + @"
			" + (!string.IsNullOrWhiteSpace(orSqlPart) && !string.IsNullOrWhiteSpace(enteredBy) ? "OR" : "") + @"
			" + enteredBy + @"
		)
		";
                        }
                    }
                }
            }
            // Without permission checks, Status comes from this join, and the only WHERE inside
            // the derived table is the DocType one.
            if (viewItem.Query.IgnorePermissions)
            {
                sql += @"
            INNER JOIN dbo.LUDocs_Status S ON S.Status = D.Status
			";
                if (viewItem.Query.DocType != 0)
                    sql += "WHERE D.DocType = @DocType\r\n\t\t\t";
            }
            if (!isTreeView)
            {
                if (!viewItem.Query.IgnorePermissions)
                {
                    // The folder filter applies only to the live database, not to an archive
                    // prefix. A missing FolderID counts as 100, so it is treated as not archived,
                    // and 101 marks archived items.
                    if (string.IsNullOrEmpty(viewItem.Query.ArchiveDB))
                    {
                        if (viewItem.Query.ShowArchived == ArchiveEnum.ShowArchivedItemsOnly)
                            sql += " AND (ISNULL(DP.FolderID, 100) = 101)\r\n\t\t\t";
                        else if (viewItem.Query.ShowArchived == ArchiveEnum.DontShowArchivedItems)
                            sql += " AND (ISNULL(DP.FolderID, 100) != 101)\r\n\t\t\t";
                    }

                    // Privacy 0 shows all rows. Privacy 1 shows non-admin rows, or admin rows only
                    // if @PrincipalID is among the delegate IDs. Privacy 2 is the reverse for
                    // admin and non-admin rows. Privacy 3 shows rows only when @PrincipalID is
                    // among the delegate IDs.
                    sql += @" AND 
			(
				(D.DelegatePrivacy = 0) 
				OR (D.DelegatePrivacy = 1 AND (DR.AccessRight != 1 OR (DR.AccessRight = 1 AND @PrincipalID IN
	            (
		            SELECT ID FROM #DelegateIDs
	            ))))
					            OR (D.DelegatePrivacy = 2 AND (DR.AccessRight = 1 OR (DR.AccessRight != 1 AND @PrincipalID IN
	            (
		            SELECT ID FROM #DelegateIDs
	            ))))
					            OR (D.DelegatePrivacy = 3 AND @PrincipalID IN
	            (
		            SELECT ID FROM #DelegateIDs
	            ))
			)
			";
                }
                // The date and search filters sit inside the derived table, where they can read
                // the D and T/M columns. Each starts with AND, so a WHERE must already precede it.
                sql += GetMainFilter(viewItem);

            }

            sql += @"
	) AS I
			";
            // This writes into the caller's conditionSql.WhereSql, so the archive filter stays in
            // that builder after the call, and calling again appends it a second time.
            if (viewItem.Query.IgnorePermissions && string.IsNullOrEmpty(viewItem.Query.ArchiveDB))
            {
                string and = " AND ";
                if (string.IsNullOrEmpty(conditionSql.WhereSql) && string.IsNullOrEmpty(additionalSql))
                    and = "WHERE ";

                if (viewItem.Query.ShowArchived == ArchiveEnum.ShowArchivedItemsOnly)
                {
                    // When the current principal has no DocPrincipals row for the document, the
                    // archived check falls back to the FromUser's row.
                    conditionSql.WhereSql += and + @" I.DocID IN
							(
								CASE WHEN EXISTS (SELECT DP.DocID FROM ABDocPrincipals DP WHERE DP.DocID = I.DocID AND DP.PrincipalID = @PrincipalID) 
									THEN (SELECT DP.DocID FROM ABDocPrincipals DP WHERE DP.DocID = I.DocID AND DP.PrincipalID = @PrincipalID AND DP.FolderID = 101)
									ELSE (SELECT DP.DocID FROM ABDocPrincipals DP WHERE DP.DocID = I.DocID AND DP.PrincipalID = (Select FromUser FROM ABDocs WHERE DocID = DP.DocID) AND DP.FolderID = 101)
								END
							)
						";
                }
                else if (viewItem.Query.ShowArchived == ArchiveEnum.DontShowArchivedItems)
                {
                    conditionSql.WhereSql += and + @" I.DocID NOT IN
							(
								SELECT DP.DocID FROM ABDocPrincipals DP
								WHERE DP.DocID = I.DocID AND DP.FolderID = 101 and principalID = @PrincipalID
							)
						";

                }
            }

            // The sub-items pass adds no caller conditions or additionalSql, although WhereSql may
            // still have been updated above.
            if (!isSubItemsSql)
                sql += conditionSql.WhereSql + @"
			" + additionalSql;

            if (!isTreeView)
            {
                // This runs after the archive filter may have been added to WhereSql, so it
                // correctly chooses AND rather than a second WHERE.
                if (viewItem.Query.Statuses.Count > 0 || viewItem.Query.ViewItemsNotRead)
                {
                    var filter = new List<string>();
                    if (string.IsNullOrEmpty(conditionSql.WhereSql) && string.IsNullOrEmpty(additionalSql))
                        sql += "WHERE ";
                    else
                        sql += " AND ";

                    if (viewItem.Query.Statuses.Count > 0)
                    {
                        // For example, Statuses [2, 5] give "I.Status IN(2,5)". Together with
                        // ViewItemsNotRead, the pieces are joined with AND.
                        var status = String.Join(",", viewItem.Query.Statuses);
                        filter.Add("I.Status IN(" + status + ")");
                    }
                    if (viewItem.Query.ViewItemsNotRead)
                    {
                        filter.Add("(I.IsRead = 0 OR I.IsRead IS NULL) ");
                    }
                    sql += String.Join(" AND ", filter.ToArray()) + "\r\n";
                }
            }

            // When the server setting is on, the statement is recompiled on each run instead of
            // reusing a cached plan.
            if (SettingsModal.Modal.GetServerSettings("UseSQLRecompile", false))
            {
                sql += "\r\n\r\n                OPTION(RECOMPILE)\r\n\t\t\t";
            }

            return sql;
        }

        /// <summary>
        /// Returns the date-range and free-text conditions as AND fragments over D and the
        /// task/meeting columns, or an empty string when neither is set. It is used inside
        /// BasePrivateSql's derived table.
        /// </summary>
        public static string GetMainFilter(ViewItem viewItem)
        {
            string sql = "";
            if (!string.IsNullOrWhiteSpace(viewItem.Query.DateRange.DateField) && viewItem.Query.DateRange.DateField != "None" && DateFieldDic.ContainsKey(viewItem.Query.DateRange.DateField))
            {
                var field = DateFieldDic[viewItem.Query.DateRange.DateField];
                // A DueDate filter can use a DocType-specific column. For example, DocType 2 uses
                // the "DueDate2" entry when DateFieldDic has one, and otherwise falls back to the
                // generic entry.
                if (viewItem.Query.DateRange.DateField == "DueDate" && viewItem.Query.DocType != 0)
                {
                    var fieldName = viewItem.Query.DateRange.DateField + viewItem.Query.DocType.ToString();
                    if (DateFieldDic.ContainsKey(fieldName))
                        field = DateFieldDic[fieldName];
                }
                sql += "AND (" + field + " BETWEEN @StartDate AND @EndDate)";
            }
            // A document matches on its exact ID text, on ABLIKE over its subject or description,
            // or on any custom field value converted to text by DataType. Dates use style 120 and
            // floats are rounded to two decimals.
            if (!string.IsNullOrWhiteSpace(viewItem.Query.SearchStr))
            {
                sql += "\r\n\t\t\tAND\r\n\t\t\t(\r\n\t\t\t\t@SearchStr = ''\r\n\t\t\t\tOR\r\n\t\t\t\t(\r\n\t\t\t\t\tCAST(D.DocID AS NVARCHAR(MAX)) = @SearchStr \r\n\t\t\t\t\tOR\r\n\t\t\t\t\tdbo.ABLIKE(D.Subject,@SearchStr) > 0\r\n\t\t\t\t\tOR \r\n\t\t\t\t\t(D.DescriptionText IS NOT NULL AND dbo.ABLIKE(D.DescriptionText,@SearchStr) > 0)\r\n\t\t\t\t\tOR \r\n\t\t\t\t\tD.DocID IN\r\n\t\t\t\t\t(\r\n\t\t\t\t\t\tSELECT \r\n\t\t\t\t\t\t\tDocID\r\n\t\t\t\t\t\tFROM \r\n\t\t\t\t\t\t(\r\n\t\t\t\t\t\t\tSELECT\r\n\t\t\t\t\t\t\t\tCF.DocID\r\n\t\t\t\t\t\t\t\t,CF.FieldID\r\n\t\t\t\t\t\t\t\t,CASE\r\n\t\t\t\t\t\t\t\t\tWHEN F.DataType = 1 THEN LTRIM(STR(CF.IntValue)) COLLATE DATABASE_DEFAULT--int\r\n\t\t\t\t\t\t\t\t\tWHEN F.DataType = 2 THEN CONVERT(VARCHAR(19), CF.DateValue, 120) COLLATE DATABASE_DEFAULT--date\r\n\t\t\t\t\t\t\t\t\tWHEN F.DataType = 3 THEN CAST(CAST(CF.FloatValue AS DECIMAL(38, 2)) AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT--long\r\n\t\t\t\t\t\t\t\t\tWHEN F.DataType = 4 THEN CAST(CF.StringValue AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT--string\r\n\t\t\t\t\t\t\t\t\tWHEN F.DataType = 5 THEN CASE \r\n\t\t\t\t                        WHEN FL.ListID IS NULL THEN (SELECT P.LookupValue FROM dbo.ABLookupValues P WHERE P.LookupID = CF.IntValue) \r\n\t\t\t\t                        ELSE (SELECT P.LookupValue FROM dbo.ABListValues P WHERE P.LookupID = CF.IntValue) \r\n\t\t\t                        END COLLATE DATABASE_DEFAULT --Lookup\r\n\t\t\t                        WHEN F.DataType = 6 THEN CASE \r\n\t\t\t\t                        WHEN FL.ListID IS NULL THEN dbo.GetLookupValuesCustomField(CF.StringValue) \r\n\t\t\t\t                        ELSE dbo.GetLookupValuesCustomFieldFromList(CF.StringValue) \r\n\t\t\t                        END COLLATE DATABASE_DEFAULT --MultiLookup\r\n\t\t\t\t\t\t\t\t\tWHEN F.DataType = 7 THEN dbo.GetUserNamesCustomField(CF.StringValue) COLLATE DATABASE_DEFAULT--MultiUser\r\n\t\t\t\t\t\t\t\tEND AS Value\r\n\t\t\t\t\t\t\tFROM dbo.ABCustomFields (NOLOCK) CF\r\n\t\t\t\t\t\t\tINNER JOIN dbo.ABFields (NOLOCK) F ON F.FieldID = CF.FieldID\r\n                            LEFT JOIN dbo.ABFieldList FL ON FL.FieldID = CF.FieldID\r\n\t\t\t\t\t\t\tWHERE CF.DocID = D.DocID\r\n\t\t\t\t\t\r\n\t\t\t\t\t\t) AS A\r\n\t\t\t\t\t\tWHERE dbo.ABLIKE(A.[Value],@SearchStr) > 0\r\n\t\t\t\t\t)\r\n\t\t\t\t)\r\n\t\t\t)\r\n";
            }
            return sql;
        }

        /// <summary>
        /// Returns true as soon as any built-in column (FieldID -1) of the given type is Comments
        /// or Activities.
        /// </summary>
        public bool NeedToGetItemActivitiesForView(List<ColumnItem> columns, ColumnEnum type)
        {
            foreach (ColumnItem column in columns)
            {
                if (column.Type == type && column.FieldID == -1)
                {
                    if (column.Name == "Comments" || column.Name == "Activities")
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// With both Comments and Activities columns present, the type stays
        /// "ActivitiesAndComments" and the count is the larger limit, but only when both limits are
        /// positive. Otherwise it uses the limit for the single column found. When neither column
        /// is present, the else branch yields "Activities" with LimitUpdates.
        /// </summary>
        public void GetActivitiesParams(ViewItem view, ColumnEnum type, out string activityType, out int numberOfActivities)
        {
            numberOfActivities = 0;
            activityType = "ActivitiesAndComments";

            bool isComments = view.Columns.Where(c => c.Type == type && c.FieldID == -1 && c.Name == "Comments").Count() > 0;
            bool isActivities = view.Columns.Where(c => c.Type == type && c.FieldID == -1 && c.Name == "Activities").Count() > 0;

            // For example, limits 5 and 10 give 10, while limits 5 and 0 leave the count at 0.
            if (isComments && isActivities)
            {
                if (view.Query.LimitComments > 0 && view.Query.LimitUpdates > 0)
                    numberOfActivities = Math.Max(view.Query.LimitComments, view.Query.LimitUpdates);

            }
            else
            {
                if (isComments)
                {
                    activityType = "Comments";
                    numberOfActivities = view.Query.LimitComments;
                }
                else
                {
                    activityType = "Activities";
                    numberOfActivities = view.Query.LimitUpdates;
                }
            }
        }

        /// <summary>
        /// This overload follows the same rules but takes the columns and limits directly instead
        /// of reading them from a ViewItem.
        /// </summary>
        public void GetActivitiesParams(List<ColumnItem> columns, int limitComments, int limitUpdates, ColumnEnum type, out string activityType, out int numberOfActivities)
        {
            numberOfActivities = 0;
            activityType = "ActivitiesAndComments";

            bool isComments = columns.Where(c => c.Type == type && c.FieldID == -1 && c.Name == "Comments").Count() > 0;
            bool isActivities = columns.Where(c => c.Type == type && c.FieldID == -1 && c.Name == "Activities").Count() > 0;

            if (isComments && isActivities)
            {
                if (limitComments > 0 && limitUpdates > 0)
                    numberOfActivities = Math.Max(limitComments, limitUpdates);

            }
            else
            {
                if (isComments)
                {
                    activityType = "Comments";
                    numberOfActivities = limitComments;
                }
                else
                {
                    activityType = "Activities";
                    numberOfActivities = limitUpdates;
                }
            }
        }
        /// <summary>
        /// Returns true when a built-in column of the given type is ParentFolderName.
        /// </summary>
        public bool NeedToGetParentFolderID(List<ColumnItem> columns, ColumnEnum type)
        {
            foreach (ColumnItem column in columns)
            {
                if (column.Type == type && column.FieldID == -1 && column.Name == "ParentFolderName")
                    return true;

            }
            return false;
        }

        public bool NeedToGetScheduledToForView(List<ColumnItem> columns, ColumnEnum type)
        {
            foreach (ColumnItem column in columns)
            {
                if (column.Type == type && column.FieldID == -1 && column.Name == "ScheduledTo")
                    return true;

            }
            return false;
        }

        /// <summary>
        /// Returns true when a built-in column of the given type is UserActualWorkDuration or
        /// PerformingDelegate.
        /// </summary>
        public bool NeedToAddDocPrincipalsDataForView(List<ColumnItem> columns, ColumnEnum type)
        {
            foreach (ColumnItem column in columns)
            {
                if (column.Type == type && column.FieldID == -1)
                {
                    if (column.Name == "UserActualWorkDuration" || column.Name == "PerformingDelegate")
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Built-in attachment columns and any custom field column with DataType 10 both require
        /// attachments to be loaded.
        /// </summary>
        public bool NeedToGetAttachmentsForView(List<ColumnItem> columns, ColumnEnum type)
        {
            foreach (ColumnItem column in columns)
            {
                if (column.Type == type && column.FieldID == -1)
                {
                    if (column.Name == "AttachCount" || column.Name == "Attachments")
                        return true;
                }
                if (column.Type == type && column.FieldID > -1 && column.DataType == 10)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only for a built-in SubItems column of the given type.
        /// </summary>
        public bool NeedToGetSubItemsListForView(List<ColumnItem> columns, ColumnEnum type)
        {
            foreach (ColumnItem column in columns)
            {
                if (column.Type == type && column.FieldID == -1)
                {
                    if (column.Name == "SubItems")
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when a built-in column of the given type is UserStatus.
        /// </summary>
        public bool NeedToGetUserStatusForView(List<ColumnItem> columns, ColumnEnum type)
        {
            foreach (ColumnItem column in columns)
            {
                if (column.Type == type && column.FieldID == -1 && column.Name == "UserStatus")
                    return true;
            }
            return false;
        }
    }
}
