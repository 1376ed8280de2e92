/*
 * Builds the T-SQL batches behind the managers dashboard grid and loads grid items, either through
 * a generated data query or from a per-document JSON cache. The managers SQL is split into prefix
 * and suffix halves that must be joined in that order. Each prefix gathers base rows from
 * DASHGetManagersBaseDataAll, and optionally from an archive database, into #Items. The matching
 * suffix indexes #Items, aggregates or lists its rows, and drops the temp tables.
 * GetItemsWithFields reads many result sets inside a transaction that is rolled back afterwards.
 * GetItemsFromDBCache returns cached items that are still current and cuts the caller's ID list
 * down to the rest.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using Dapper;
using NPoco;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace SelraNia.Server.Logic
{
    public partial class GridLogic : BaseModal
    {
        /// <summary>
        /// Returns the opening half of the managers summary batch. It has to be followed by
        /// GetManagersSuffixSqlString, because that suffix reads #Items and the status variables
        /// declared here. The caller must supply every parameter named in the EXEC line.
        /// </summary>
        private string GetManagersPrefixSqlString(QueryItem queryItem)
        {
            // The four status variables are the values the suffix compares MinStatus against.
            // @@Temp has the same five columns the stored procedure returns, so INSERT ... EXEC
            // can fill it.
            var sql = @"SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

    DECLARE @@Close BIGINT SET @@Close = 8
    DECLARE @@Late BIGINT SET @@Late = -1
    DECLARE @@CloseToDueDate BIGINT SET @@CloseToDueDate = -2
    DECLARE @@OnTime BIGINT SET @@OnTime = -3

    DECLARE @@Temp TABLE
	(
        DocID BIGINT,
        MinStatus INT,
        ChartType INT,
        Status INT,
        ToID BIGINT
    )


    INSERT INTO @@Temp
	EXEC dbo.DASHGetManagersBaseDataAll @PrincipalID, @DelegateID, @SolutionID, @DocType, @StartDate, @EndDate, @TemplateID, @StatusIDs, @UserRole, @ShowArchived, @DateField
";
            bool serverArchiveEnabled = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);
            // A second EXEC against the archive copy of the procedure is appended only when three
            // things hold: archiving is enabled on the server, the query asks for archived data,
            // and an archive database name is configured. Otherwise only the main database is
            // read.
            if (serverArchiveEnabled)
            {
                if (queryItem.ShowArchived != ArchiveEnum.None)
                {
                    string serverArchiveName = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");
                    if (!String.IsNullOrWhiteSpace(serverArchiveName))
                    {
                        // This also writes the prefix with its trailing dot back onto
                        // queryItem.ArchiveDB, so the caller's query object records which archive
                        // was used.
                        queryItem.ArchiveDB = serverArchiveName + ".";
                        sql += @"
                INSERT INTO @@Temp
	            EXEC " + queryItem.ArchiveDB + @"dbo.DASHGetManagersBaseDataAll @PrincipalID, @DelegateID, @SolutionID, @DocType, @StartDate, @EndDate, @TemplateID, @StatusIDs, @UserRole, @ShowArchived, @DateField
";
                    }
                }

            }
            // DISTINCT merges rows that are exactly the same across the main and archive results
            // before they land in #Items.
            sql += @"     SELECT DISTINCT I.DocID, I.MinStatus, I.ChartType, I.Status, I.ToID
    INTO #Items
	FROM @@Temp I
";
            return sql;
        }


        /// <summary>
        /// Returns the closing half of the managers summary. It produces one row per person plus a
        /// total row and an item-count row. When isTreeView is true, direct employees come from the
        /// relations table instead of the direct-link table. A non-null DocIDs list limits the
        /// per-person rows to those documents.
        /// </summary>
        private string GetManagersSuffixSqlString(bool isTreeView, List<long> DocIDs = null)
        {
            // Direct employees are the delegate plus the employees listed under the delegate. Each
            // item is credited to the direct employee it is assigned to. It is also credited when
            // its assignee sits below that employee in a relation path that starts with the
            // employee and ends with the assignee.
            string sql = @"CREATE INDEX #Items_ParentID ON #Items (DocID) WITH (FILLFACTOR = 100)
	
	DECLARE @@DirectEmployees TABLE
	(
		PrincipalID BIGINT
	)
	
	INSERT INTO @@DirectEmployees
	SELECT @DelegateID
	UNION ALL
	SELECT ME.EmployeeID
	FROM " + (isTreeView ? "ABManagerEmployeeRelations" : "ABManagerEmployee") + @" ME
	WHERE ME.ManagerID = @DelegateID
	
	DECLARE @@DirectEmployeesItems TABLE
	(
		DocID BIGINT,
		MinStatus INT,
		ChartType INT,
		Status INT,
		ToID BIGINT
	)
" +
 (DocIDs != null ?
"\r\nSELECT Value AS DocID\r\nINTO #AffectingDocIDs\r\nFROM dbo.GetLongArrayEx(N'" + string.Join(",", DocIDs) + "',',')\r\n"
: "") +
@"	
	INSERT INTO @@DirectEmployeesItems(DocID, MinStatus, ChartType, Status, ToID)
	SELECT A.DocID, A.MinStatus, A.ChartType, A.Status, A.PrincipalID
	FROM
	(
		SELECT I.*, DE.PrincipalID
		FROM #Items I
		INNER JOIN @@DirectEmployees DE ON DE.PrincipalID = I.ToID 
		UNION ALL
		SELECT I.*, DE.PrincipalID
		FROM #Items I
		INNER JOIN @@DirectEmployees DE ON DE.PrincipalID IN 
		(
			SELECT MER.ManagerID
			FROM ABManagerEmployeeRelations MER
			WHERE MER.Relation LIKE '(' + CAST (DE.PrincipalID AS NVARCHAR(100)) + ')%(' + CAST (I.ToID  AS NVARCHAR(100)) + ')' 
			AND MER.ManagerID != @DelegateID
		)
	) A
" +
(DocIDs != null ?
@"INNER JOIN #AffectingDocIDs AF ON AF.DOCID = A.DocID"
: "") +
@"
	
	DECLARE @@ResTable TABLE
	(
		SortOrder INT,
		UserID BIGINT,
		Name NVARCHAR(MAX),
		Items INT,
		CloseItems INT,
		LateItems INT,
		OnTimeItems INT
	)	
	
	INSERT INTO @@ResTable(SortOrder, UserID, Name, Items, CloseItems, LateItems, OnTimeItems)
	SELECT 
		CASE WHEN DEI.ToID = @DelegateID THEN 0 ELSE 1 END,
		DEI.ToID, 
		P.PrincipalName, 
		COUNT(DEI.DocID), 
		COUNT (CASE WHEN DEI.MinStatus = @@Close THEN 1 ELSE NULL END),
		COUNT (CASE WHEN DEI.MinStatus = @@Late THEN 1 ELSE NULL END),
		COUNT (CASE WHEN DEI.MinStatus = @@CloseToDueDate OR DEI.MinStatus = @@OnTime THEN 1 ELSE NULL END)
	FROM @@DirectEmployeesItems DEI
	INNER JOIN ABPrincipals P ON P.PrincipalID = DEI.ToID
	GROUP BY DEI.ToID, P.PrincipalName
	
	INSERT INTO @@ResTable(SortOrder, UserID, Name, Items, CloseItems, LateItems, OnTimeItems)
	SELECT 2, -2, @Total, SUM(Items), SUM(CloseItems), SUM(LateItems), SUM(OnTimeItems)
	FROM @@ResTable
	
	INSERT INTO @@ResTable(SortOrder, UserID, Name, Items, CloseItems, LateItems, OnTimeItems)
	SELECT 
		3, 
		-1, 
		@Items, 
		COUNT(A.DocID), 
		COUNT (CASE WHEN A.MinStatus = @@Close THEN 1 ELSE NULL END),
		COUNT (CASE WHEN A.MinStatus = @@Late THEN 1 ELSE NULL END),
		COUNT (CASE WHEN A.MinStatus = @@CloseToDueDate OR A.MinStatus = @@OnTime THEN 1 ELSE NULL END)
	FROM 
	(
		SELECT DISTINCT DEI.DocID, DEI.MinStatus
		FROM #Items DEI
	) A
	
    IF (NOT EXISTS (SELECT * FROM @@ResTable WHERE UserID = @DelegateID))
	BEGIN
		INSERT INTO @@ResTable (SortOrder, UserID, Name, Items, CloseItems, LateItems, OnTimeItems)
		VALUES 
		(
			0
			,@DelegateID
			,(SELECT TOP (1) PrincipalName FROM ABPrincipals WHERE PrincipalID = @DelegateID)
			,0
			,0
			,0
			,0
		)
	END

	SELECT * FROM @@ResTable
	ORDER BY SortOrder
	
	DROP TABLE #Items
	IF OBJECT_ID('tempdb..#AffectingDocIDs') IS NOT NULL DROP TABLE #AffectingDocIDs
";
            // Rows come back ordered by SortOrder. 0 is the delegate, 1 is the other people, 2 is
            // the total (UserID -2, the sum of the per-person rows), and 3 is the item count
            // (UserID -1, distinct DocID/MinStatus pairs from all of #Items). The Close count uses
            // @@Close. OnTimeItems counts both @@CloseToDueDate and @@OnTime. For example, one
            // late item assigned to the delegate gives a delegate row with Items 1 and LateItems
            // 1. If the delegate has no items, a row with zero counts is still added.
            return sql;
        }

        /// <summary>
        /// Returns the opening half of the managers item list. It must be followed by
        /// GetManagersItemsSuffixSqlString. Here the rows are staged in the #Temp temp table
        /// instead of a table variable, and #Items is filled without DISTINCT.
        /// </summary>
        private string GetManagersItemsPrefixSqlString(QueryItem queryItem)
        {
            var sql = @"SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED
	
	DECLARE @Close BIGINT SET @Close = 8
	DECLARE @Late BIGINT SET @Late = -1
	DECLARE @CloseToDueDate BIGINT SET @CloseToDueDate = -2
	DECLARE @OnTime BIGINT SET @OnTime = -3
	
	DECLARE @NoPermission INT = 0
	DECLARE @ToPermission INT = 1
	DECLARE @FromPermission INT = 2
	DECLARE @ToAndFromPermission INT = 3
	
	
	CREATE TABLE #Temp
	(
		DocID BIGINT,
		MinStatus INT,
		ChartType INT,
		Status INT,
		ToID BIGINT
	)

	INSERT INTO #Temp
	EXEC DASHGetManagersBaseDataAll @PrincipalID, @DelegateID, @SolutionID, @DocType, @StartDate, @EndDate, @TemplateID, @StatusIDs, @UserRole, @ShowArchived, @DateField
";
            bool serverArchiveEnabled = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);
            // The same three conditions as in GetManagersPrefixSqlString decide whether the
            // archive database is also read, and queryItem.ArchiveDB is updated in the same way.
            if (serverArchiveEnabled)
            {
                if (queryItem.ShowArchived != ArchiveEnum.None)
                {
                    var serverArchiveName = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");
                    if (!String.IsNullOrWhiteSpace(serverArchiveName))
                    {
                        queryItem.ArchiveDB = serverArchiveName + ".";
                        sql += @"
                INSERT INTO #Temp
	            EXEC " + queryItem.ArchiveDB + @"dbo.DASHGetManagersBaseDataAll @PrincipalID, @DelegateID, @SolutionID, @DocType, @StartDate, @EndDate, @TemplateID, @StatusIDs, @UserRole, @ShowArchived, @DateField
";
                    }
                }
            }
            sql += @"
	SELECT I.DocID, I.MinStatus, I.ChartType, I.Status, I.ToID
	INTO #Items
	FROM #Temp I
";
            return sql;
        }

        /// <summary>
        /// Lists each item in #Items whose MinStatus is one of the four declared statuses, with
        /// document details and due date, newest first by ModifiedOn. The due date comes from
        /// ABTasks when DocType is 1 and from ABMeetings otherwise. From and To are built as small
        /// JSON strings by concatenating text.
        /// </summary>
        private string GetManagersItemsSuffixSqlString()
        {
            // #tmpRelationsTable holds the delegate and every employee whose relation path starts
            // with the delegate. ViewPermission checks the document creator and the assignee
            // against that set. Both in the set gives ToAndFrom (3), only the creator gives From
            // (2), only the assignee gives To (1), and neither gives No (0).
            string sql = @"CREATE INDEX #Items_ParentID ON #Items (DocID) WITH (FILLFACTOR = 100)
	
	DROP TABLE #Temp
	
	
	SELECT MER.EmployeeID
	INTO #tmpRelationsTable
	FROM ABManagerEmployeeRelations MER
	WHERE MER.Relation LIKE '(' + CAST(@DelegateID AS VARCHAR) + ')%'
	
	INSERT INTO #tmpRelationsTable
	SELECT @DelegateID
	
	
	SELECT
		I.DocID, 
		D.Subject, 
		D.DocType, 
		D.CreatedOn, 
		D.CustomTemplateID AS TemplateID,
		I.Status,
		I.MinStatus AS OnTimeStatus,
		'{ ""ID"": ' + CAST(PFrom.PrincipalID AS NVARCHAR(50)) + ', ""Name"": ""' + PFrom.PrincipalName + '"" }' AS FromUserJSON,
        '{ ""ID"": ' + CAST(PTo.PrincipalID AS NVARCHAR(50)) + ', ""Name"": ""' + PTo.PrincipalName + '"", ""Status"":0 }' AS TOJSON,
        CASE WHEN D.DocType = 1 THEN T.DueDate ELSE M.DueDate END AS [DueDate],
		@DelegateID AS UserID,
		CASE
			WHEN D.CreatedBy IN (SELECT * FROM #tmpRelationsTable) AND I.ToID IN (SELECT * FROM #tmpRelationsTable)
				THEN @ToAndFromPermission
			WHEN D.CreatedBy IN (SELECT * FROM #tmpRelationsTable) THEN @FromPermission
			WHEN I.ToID IN (SELECT * FROM #tmpRelationsTable) THEN @ToPermission
			ELSE @NoPermission
		END AS ViewPermission
	FROM #Items I
	INNER JOIN ABDocs D ON D.DocID = I.DocID
	INNER JOIN ABPrincipals PFrom ON PFrom.PrincipalID = D.CreatedBy
	INNER JOIN ABPrincipals PTo ON PTo.PrincipalID = I.ToID
	LEFT JOIN ABTasks T ON T.DocID = D.DocID
	LEFT JOIN ABMeetings M ON M.DocID = D.DocID
	WHERE I.MinStatus IN(@Close, @Late, @CloseToDueDate, @OnTime)
	ORDER BY D.ModifiedOn DESC
	
	DROP TABLE #Items
	DROP TABLE #tmpRelationsTable
";
            return sql;
        }

        /// <summary>
        /// Loads items with the requested columns for the given IDs. ShowArchived is forced to
        /// Both, so archived items are included. The IDs are bulk-copied into the same transaction
        /// the generated query runs in.
        /// </summary>
        public List<Item> GetItemsWithFields(List<long> ids, long principalID, long delegateID, List<ColumnItem> columns, string archiveDB = "", List<GroupingItem> groupingField = null, bool ignorePermisson = false, List<ABTableItem> tableItems = null, long groupID = -1)
        {
            var result = new List<Item>();

            var view = new ViewItem()
            {
                Columns = columns
            };

            view.Query.ShowArchived = ArchiveEnum.Both;
            view.Query.ArchiveDB = archiveDB;
            if (groupingField != null)
            {
                view.Query.Grouping = groupingField;
            }

            view.Query.IgnorePermissions = ignorePermisson;
            DynamicParameters param = new DynamicParameters();
            // GetDataQuery creates the parameter object through its out argument, so the
            // DynamicParameters created above is replaced.
            var sqlString = Modal.GetDataQuery(principalID, delegateID, view, out param, groupID: groupID, ItemIds: ids, tableItems: tableItems);

            var commandTimeout = SettingsModal.Modal.GetServerSettings("DefaultCommandTimeout", 600);
            using (var con = GetConn())
            {
            con.Open();
            using (var tran = con.BeginTransaction())
            {
            // The IDs have to be inserted before the query runs, inside the same transaction,
            // because the query reads them.
            Modal.InsertIdsBulkCopy(ids, con, tran);
            using (var reader = con.QueryMultiple(sqlString, param, tran, commandTimeout))
            {
                // The Read calls must follow the exact order of result sets the generated query
                // produces. Sets 5, 7, 9 and 10 all go into lookupValues, and sets 6 and 8 go into
                // taskAssignLookupFieldData. Adding or moving a set in the query changes this
                // mapping.
                var items = reader.Read<Item>().ToList();
                var itemProp = reader.Read<ItemProperties>().ToList();
                var fieldValues = reader.Read<RawFieldValue>().ToList();
                var lookupValueList = reader.Read<ABFieldList>().ToList();
                var lookupValues = reader.Read<RawFieldKeyValue>().ToList();
                var taskAssignLookupFieldData = reader.Read<RawFieldKeyValue>().ToList();
                lookupValues.AddRange(reader.Read<RawFieldKeyValue>().ToList());
                taskAssignLookupFieldData.AddRange(reader.Read<RawFieldKeyValue>().ToList());
                lookupValues.AddRange(reader.Read<RawFieldKeyValue>().ToList());
                lookupValues.AddRange(reader.Read<RawFieldKeyValue>().ToList());
                var parentFieldInfo = reader.Read<ParentItem>().ToList();
                var parentFieldValues = reader.Read<ParentFieldValue>().ToList();
                var docRight = reader.Read<ItemDocRight>().ToList();
                var uniqueValues = reader.Read<ItemUniqueData>().ToList();
                var addData = reader.Read<ItemAdditionalData>().ToList();
                items.ForEach(i => i.ReplaceIllegalCharacters());
                lookupValues = DashboardModal.Modal.GetMergedLookupValuesList(lookupValues, taskAssignLookupFieldData, lookupValueList);
                SetItemInfo(delegateID, items, itemProp, fieldValues, lookupValues, parentFieldInfo, parentFieldValues, docRight, uniqueValues, addData);
                result = items;
                // Rolling back discards the bulk-copied IDs and anything else the batch wrote.
                // Nothing from this read is kept.
                tran.Rollback();
            }
            }
            }

            // If adding extra column info or sorting throws, the error is only logged, and the
            // items read from the database are still returned.
            try
            {
                var itemsCopy = result.Select(i => i).ToList();
                AddExtraColumnInfoToItems(principalID, delegateID, ref itemsCopy, view);
                SortItems(ref itemsCopy, view, 0);
            }
            catch (Exception ex)
            {
                Log.Error("AddExtraColumnInfoToItems failed! ", ex);
            }

            return result;
        }

        /// <summary>
        /// Returns cached items whose stored TStamp still matches the document's current TStamp.
        /// Through the ref parameter, it replaces DocIDs with the de-duplicated IDs that still need
        /// loading, in no guaranteed order. A null or empty list returns an empty result and leaves
        /// DocIDs as it is.
        /// </summary>
        public List<Item> GetItemsFromDBCache(long delegateID, ViewItem view, ref List<long> DocIDs)
        {
            Log.Debug($"Entering GetItemsFromDBCache, delegateID: {delegateID}" +
                $"docIDs: {(DocIDs != null ? string.Join(",", DocIDs) : "null")}");
            var result = new List<Item>();
            if (DocIDs == null || DocIDs.Count <= 0) 
            {
                return result;
            }
            try
            {
                // The set removes duplicates. For example, with DocIDs [5,5,7] and a current cache
                // entry for 5, the result holds item 5 and DocIDs becomes [7].
                var ids = new System.Collections.Generic.HashSet<long>();
                DocIDs.ForEach(id => {
                    if (!ids.Contains(id))
                    {
                        ids.Add(id);
                    }
                });

                var db = GetDB(false);
                var docIDsString = new { DocIDsString = string.Join(",", DocIDs) };

                var sql = @"
                SELECT Value AS DocID
	            INTO #MainDocIDs
	            FROM GetLongArrayEx(@DocIDsString, ',')

				SELECT D.DocID, D.TStamp, DC.JSON
				FROM #MainDocIDs M
                INNER JOIN dbo.ABDocs D ON M.DocID = D.DocID
				INNER JOIN dbo.ABDocCache DC ON DC.DocID = D.DocID
				";
                var fetchedDocs = db.Fetch<ItemCache>(sql, docIDsString);
                var docIDsToRemove = new List<long>();
                foreach (var docCache in fetchedDocs)
                {
                    var cachedItem = JSONHelper.ToObject<Item>(docCache.Json);
                    // Entries that can't be parsed, or whose TStamp differs, are left out of the
                    // result. Their IDs stay in the set, so the caller fetches them again.
                    if (cachedItem != null && cachedItem.TStamp == docCache.TStamp)
                    {
                        result.Add(cachedItem);
                        docIDsToRemove.Add(cachedItem.DocID);
                        ids.Remove(cachedItem.DocID);
                    }
                }

                // Properties not stored in the cached JSON are filled in only for the items taken
                // from the cache.
                if (result.Count > 0)
                {
                    GetMissingPropertiesForCachedItem(delegateID, view, docIDsToRemove, ref result);
                }
                DocIDs = new List<long>(ids);
                
                Log.Debug($"Exiting GetItemsFromDBCache, docidsFromCache: {string.Join(",", result)}, docIdsToFetch: {string.Join(",", DocIDs)}");
            }
            catch (Exception ex)
            {
                Log.Error("GetItemsFromDBCache has failed! ", ex);
                result = new List<Item>();
            }
            return result;
        }
    }

}
