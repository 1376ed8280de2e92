/*
 * Builds an item (a document with its child items, field values, template and per-user rights)
 * either from a cached entry or from the database, and lists which of the current principal's own
 * or delegated identities hold rights on a document. GetItemInner uses a copy of the cached item
 * only while IsItemUpdated confirms that the stored TStamp of the item and of each sub-item still
 * equals the database value; otherwise it calls GetItemFromDB, which adds an archive database
 * prefix when archiving applies. GetLightItemBaseSql returns a SQL batch whose four result sets
 * (documents, custom field values, templates, document rights) line up with the four lists
 * SetLightItemInfo takes to assemble one parent item and its children. GetDocUsers reads rights
 * from the cached item or, when there is none, from the rights table.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Archive;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Forms;
using SelraNia.Shared.Web.Common.Entities.Templates;
using NPoco;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;

namespace SelraNia.Server.Data.Dashboard {
	public partial class ServerWebModal : BaseModal {

		/// <summary>
		/// Returns null when items is empty or no entry has the requested docID. Entries after the
		/// parent in list order become its sub-items, so the list must put the parent first, as
		/// SortOrder -1 does in GetLightItemBaseSql; entries before the parent are indexed but not
		/// attached. Field values, templates and user rights are then attached by DocID to any
		/// indexed item, and rows for unknown DocIDs are dropped.
		/// </summary>
		private Item SetLightItemInfo(long docID, List<Item> items, List<FieldValue> fieldValues,
			List<ItemUniqueData> templatesData, List<ItemUserInfo> itemUserInfo) {

			Item item = null;
			List<Item> subItems = new List<Item>();

			if (items.Count > 0) {
				var itemsDic = new Dictionary<long, Item>();

				items.ForEach(i => {
					// For duplicate DocIDs the lookup keeps the first instance, yet a later
					// duplicate that is not the parent is still appended to SubItems.
					if (!itemsDic.ContainsKey(i.DocID)) {
						itemsDic.Add(i.DocID, i);
					}

					if (i.DocID == docID) {
						item = i;
						// Attaching the shared list here lets later iterations append sub-items
						// through item.SubItems.
						item.SubItems = subItems;
					} else if (item != null) {
						item.SubItems.Add(i);
					}
				});

				if (item != null) {
					fieldValues.ForEach(f => {
						// Parsing happens before the DocID check, so every row's JSON is parsed
						// even when its item is not in the lookup.
						f.ParsePropertiesJSON();

						if (itemsDic.ContainsKey(f.DocID)) {
							var _item = itemsDic[f.DocID];

							_item.FieldsValues.Add(f);
						}
					});

					templatesData.ForEach(t => {
						if (itemsDic.ContainsKey(t.DocID)) {
							var _item = itemsDic[t.DocID];

							// A TemplateID of 0 or below yields a placeholder with ID 0 and an
							// empty name rather than null.
							_item.Template = t.TemplateID > 0 ? new IDNameItem(t.TemplateID, t.TemplateName) : new IDNameItem(0, "");
						}
					});

					itemUserInfo.ForEach(u => {
						if (itemsDic.ContainsKey(u.DocID)) {
							var _item = itemsDic[u.DocID];

							// ItemUserInfo may start null, so it is created on first use; Rights,
							// TO and CC are added to without a null check, so the Item must
							// already provide them.
							_item.ItemUserInfo = _item.ItemUserInfo ?? new List<ItemUserInfo>();
							_item.ItemUserInfo.Add(u);

							_item.Rights.Add(new IDNameItemWithAccessRight(u.PrincipalID, u.Name, u.AccessRight));

							// Access right 2 also lists the principal in TO with its status, 3
							// lists it in CC; any other value only goes into Rights.
							switch (u.AccessRight) {
								case 2: _item.TO.Add(new IDNameItemWithStatus { ID = u.PrincipalID, Name = u.Name, Status = u.UserStatus }); break;
								case 3: _item.CC.Add(new IDNameItem { ID = u.PrincipalID, Name = u.Name }); break;
							}

							if (u.UserStatus == (int)SendItemUserStatus.Delegated || u.UserStatus == (int)SendItemUserStatus.PerformingDelegate) {
								_item.PerformingDelegate = _item.PerformingDelegate ?? new List<IDNameItemNested>();

								var pd = new IDNameItemNested {
									ID = u.PrincipalID,
									Name = u.Name,
									Inner = null
								};

								// The SQL returns -1 when no performing delegate is set, so Inner
								// stays null in that case.
								if (u.PerformingDelegateID > 0) {
									pd.Inner = new IDNameItem(u.PerformingDelegateID, u.PerformingDelegateName);
								}

								_item.PerformingDelegate.Add(pd);
							}
						}
					});
				}
			}

			return item;
		}

		private string GetLightItemBaseSql(long docID, out Dapper.DynamicParameters p) {
			Log.Debug($"Entering GetLightItemBaseSql, docID: {docID}");

			// The only parameter is @DocID; p is handed back so the batch text and its parameter
			// travel together.
			p = new Dapper.DynamicParameters();
			p.Add("@DocID", docID, System.Data.DbType.Int32, System.Data.ParameterDirection.Input);

			// The requested document is seeded with SortOrder -1 so it sorts before its children,
			// whose Ordinal comes from ABDocChildren; children are skipped for a quick doc,
			// detected by the isquickdoc setting in Properties together with status 1 or 11. The
			// batch then yields four result sets in order: document headers, custom field values
			// rendered as text by data type with a Key for lookups and rich text, template ID and
			// name, and per-principal rights with status, folder, schedule and performing
			// delegate. Reads use READ UNCOMMITTED and NOLOCK, so uncommitted rows can appear.
			var sql = @"
	SET NOCOUNT ON
	SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

	DECLARE @DocIDs TABLE
	(
		DocID BIGINT,
		SortOrder INT
	)
	SELECT @DocID AS DocID, -1 AS SortOrder INTO #DocIDs

    DECLARE @ItemStatus INT = (SELECT TOP (1) Status FROM ABDocs WHERE DocID = @DocID)
    DECLARE @IsQuickDoc BIT = CASE WHEN (CHARINDEX(N'<Setting Name=""isquickdoc"">True</Setting>', (ISNULL((SELECT TOP (1) Properties FROM ABDocs WHERE DocID = @DocID),N''))) != 0) AND (@ItemStatus = 1 OR @ItemStatus = 11) THEN 1 ELSE 0 END

    IF @IsQuickDoc = 0
    BEGIN
        INSERT INTO #DocIDs
        SELECT DC.ChildID, DC.Ordinal
        FROM dbo.ABDocChildren(NOLOCK) DC
       WHERE DC.ParentID = @DocID
        ORDER BY DC.Ordinal ASC
    END

    SELECT DISTINCT
        D.DocID
		,D.Subject
		,D.DocType
		,D.Reference
        ,D.TSTamp
		,DI.SortOrder
    FROM dbo.ABDocs(NOLOCK) D
   INNER JOIN #DocIDs DI ON DI.DocID = D.DocID
    ORDER BY DI.SortOrder

    SELECT
        CF.DocID
		,CF.FieldID
		,CF.PrincipalID
		,CASE
            WHEN CF.PrincipalID > 1 THEN P.PrincipalName
            ELSE 'No User'
        END AS PrincipalName
		,CASE
            WHEN F.DataType = 1 THEN LTRIM(STR(CF.IntValue)) COLLATE DATABASE_DEFAULT--int
            WHEN F.DataType = 2 THEN REPLACE(CONVERT(VARCHAR(19), CF.DateValue, 120), ' ', 'T') COLLATE DATABASE_DEFAULT--date
            WHEN F.DataType = 3 THEN CAST(CAST(CF.FloatValue AS DECIMAL(38, 2)) AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT--long
            WHEN F.DataType = 4 THEN CAST(CF.StringValue AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT--string
            WHEN F.DataType = 5 THEN(SELECT P.LookupValue FROM dbo.ABLookupValues P WHERE P.LookupID = CF.IntValue) COLLATE DATABASE_DEFAULT--Lookup
            WHEN F.DataType = 6 THEN dbo.GetLookupValuesCustomField(CF.StringValue) COLLATE DATABASE_DEFAULT--MultiLookup
            WHEN F.DataType = 7 THEN dbo.GetUserNamesCustomField(CF.StringValue) COLLATE DATABASE_DEFAULT--MultiUser
        END AS Value
        , CASE
            WHEN F.DataType = 5 THEN LTRIM(STR(CF.IntValue)) COLLATE DATABASE_DEFAULT
            WHEN F.DataType IN(6, 7) THEN CAST(CF.StringValue AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT
            WHEN F.DataType = 4 AND F.Extra = '1' THEN CAST(CF.Extra AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT--Rich text
        END AS[Key]
        , CF.IsManualCalc
        , CF.PropertiesJSON
    FROM dbo.ABCustomFields(NOLOCK) CF
    INNER JOIN dbo.ABFields(NOLOCK) F ON F.FieldID = CF.FieldID
    INNER JOIN dbo.ABPrincipals(NOLOCK) P ON P.PrincipalID = CF.PrincipalID
	INNER JOIN #DocIDs DI ON DI.DocID = CF.DocID

    SELECT D.DocID, D.CustomTemplateID AS TemplateID, ISNULL(T.Name, N'') AS TemplateName
    FROM ABDocs D
    LEFT JOIN ABTemplates T ON T.TemplateID = D.CustomTemplateID
    INNER JOIN #DocIDs DI ON DI.DocID = D.DocID

	SELECT
		DS.DocID 
		,UserID 
		,AccountID 
		,Reminder
		,ScheduledTo
    INTO #DocSettings
	FROM dbo.ABDocSettings (NOLOCK) DS 
    INNER JOIN #DocIDs I ON I.DocID = DS.DocID

    SELECT DR.* INTO #TempDocRights
    FROM V_ABDocRights DR
    INNER JOIN #DocIDs I ON I.DocID = DR.DocID

    SELECT 
		DR.DocID,
		DR.PrincipalID,
		P.PrincipalName AS Name,
		ISNULL(DP.UserStatus ,D.Status) AS UserStatus,
		DP.StatusDate,
		DR.AccessRight,
		DP.ActualWorkDuration,
		DP.FolderID,
		F.Name AS FolderName,
		DS.ScheduledTo,
		DS.Reminder,
		DP.IsRead,
        ISNULL(DP.PerformingDelegate, -1) AS [PerformingDelegateID],
		ISNULL(PD.PrincipalName, N'') AS [PerformingDelegateName]
	FROM #TempDocRights DR (NOLOCK)
	INNER JOIN ABDocs D on D.DocID = DR.DocID
	LEFT JOIN dbo.ABDocPrincipals DP (NOLOCK) ON DR.DocID = DP.DocID AND DR.PrincipalID = DP.PrincipalID
	LEFT JOIN dbo.ABFolders F (NOLOCK) ON F.FolderID = DP.FolderID
	LEFT JOIN #DocSettings DS ON DS.DocID = DP.DocID AND DS.AccountID = DP.PrincipalID
	LEFT JOIN ABPrincipals P (NOLOCK) ON P.PrincipalID = DR.PrincipalID
    LEFT JOIN ABPrincipals PD (NOLOCK) ON PD.PrincipalID = DP.PerformingDelegate
	ORDER BY DR.SortIndex

	DROP TABLE #DocIDs
    DROP TABLE #TempDocRights
    DROP TABLE #DocSettings
";

			// The logged text is the batch prefixed with what GetItemDeclareParamsSql builds from
			// p.
			Log.Debug($"Exiting GetLightItemBaseSql, sql: {GetItemDeclareParamsSql(p, false) + sql}");

			return sql;
		}

		/// <summary>
		/// Returns the item for docID from the cache or the database, drops its sub-items unless
		/// showSubItems is set, and passes it through SetUserInfoToItem. Passing useCache as false,
		/// or an ItemsCachingTime setting of 0 (default 720), forces a database read. The cached
		/// entry is read through Copy(false, false), and the later steps work on that result.
		/// </summary>
		private Item GetItemInner(PrincipalItem principal, long userID, long docID, bool showSubItems,
			bool ignoreDelegationPermissions = false, Selected selected = null, bool? isInArciveDB = null, bool addItemActivity = false, bool useCache = true) {

			Log.Debug($"Entering GetItemInner principalID: {principal.PrincipalID}, userID: {userID}, docID: {docID}, showSubItems: {showSubItems}, ignoreDelegationPermissions: {ignoreDelegationPermissions}");

			bool fetchFromDB = !useCache || SettingsModal.Modal.GetServerSettings("ItemsCachingTime", 720) == 0;
			Item item = null;

			if (!fetchFromDB) {
				var cachedItem = EntityBaseCache<Item>.GetItem(docID);
				item = cachedItem?.Copy(false, false);

				if (item == null) {
					Log.Debug($"Item {docID} does not exist in cache, need to fetch from DB");
					fetchFromDB = true;
				} else {
					// Check that the cached item wasn't updated since it was cached.
					// Compares the item "TStamp" from the DB to item "TStamp" from the cache.
					fetchFromDB = !IsItemUpdated(docID, item.TStamp);

					if (!fetchFromDB && item.SubItems != null) {
						foreach (var subItem in item.SubItems) {
							// Stops at the first sub-item whose stamp differs; each check runs one
							// query, so a cached item with n sub-items costs up to n+1 round
							// trips.
							fetchFromDB = !IsItemUpdated(subItem.DocID, subItem.TStamp);

							if (fetchFromDB) {
								break;
							}
						}
					}
				}
			}

			// Fetch from DB if activities are missing
			if (!fetchFromDB & addItemActivity && item != null && item.Activities != null && item.Activities.Count == 0 &&
				item.Status != (int)ItemStatus.Draft && item.Status != (int)ItemStatus.Archived) {
				// Only an empty, non-null Activities list counts as missing; a null list, or a
				// draft or archived item, keeps the cached copy.
				fetchFromDB = true;
			}

			if (fetchFromDB) {
				Log.Debug($"Getting Item {docID} from DB");

				item = GetItemFromDB(principal, userID, docID, showSubItems, ignoreDelegationPermissions, selected, isInArciveDB, addItemActivity);
			}

			long teamID = selected != null ? selected.TeamID : -1;

			// This runs after either load path, so an item that was cached with sub-items still
			// comes back without them.
			if (item != null && !showSubItems) {
				item.SubItems = new List<Item>();
			}

			Dictionary<long, Field> principals = null;

			// item is passed by ref even when null, together with the inverse of
			// ignoreDelegationPermissions and teamID, which is -1 when no selection is given.
			SetUserInfoToItem(ref item, userID, !ignoreDelegationPermissions, ref principals, teamID);

			Log.Debug($"Exiting GetItemInner with item: {item?.DocID ?? -1}");

			return item;
		}


		/// <summary>
		/// Compares DB TStamp with in memory TStamp to check if item was recently updated
		/// </summary>
		/// <returns>true if item is unchanged, false if it was updated</returns>
		private bool IsItemUpdated(long docID, int tStamp) {
			Log.Debug($"Entering IsItemUpdated, docID: {docID}, tStamp: {tStamp}");

			var db = GetDB(false);
			var sql = "SELECT TStamp FROM ABDocs (NOLOCK) WHERE DocID = @DocID";
			var scalarResult = db.ExecuteScalar<int>(sql, new { DocID = docID });

			Log.Debug($"Exiting IsItemUpdated, tStamp: {tStamp}, dbTStamp: {scalarResult}");

			// Equal stamps mean unchanged; for example, a cached 42 against a stored 43 returns
			// false and the caller reloads.
			return tStamp == scalarResult;
		}

		/// <summary>
		/// When ArchiveEnabled is off, isInArciveDB is passed on unchanged, possibly null, and the
		/// prefix stays empty.
		/// </summary>
		private Item GetItemFromDB(PrincipalItem principal, long userID, long docID, bool showSubItems, bool ignoreDelegationPermissions, Selected selected, bool? isInArciveDB = null, bool addItemActivity = false) {
			Log.Debug($"Entering GetItemFromDB principalID: {principal.PrincipalID}, userID: {userID}, docID: {docID}, ignoreDelegationPermissions: {ignoreDelegationPermissions}");

			string archiveDBDotName = "";

			bool isArchiveEnabled = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);

			if (isArchiveEnabled) {
				if (!isInArciveDB.HasValue) {
					// The archive lookup runs only when the caller has not already said where the
					// item lives.
					isInArciveDB = ArchiveLogic.Modal.IsInArchiveDB(docID);
				}

				if (isInArciveDB.Value) {
					archiveDBDotName = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");

					if (!String.IsNullOrWhiteSpace(archiveDBDotName)) {
						// The dot turns the database name into a qualifier for table names, for
						// example Arch becomes Arch.; a blank setting leaves the prefix empty.
						archiveDBDotName += ".";
					}
				}
			}

			Dapper.DynamicParameters parameters = new Dapper.DynamicParameters();
			string sql = GetItemBaseSql(principal, userID, docID, selected, out parameters, archiveDBDotName);

			var result = GetItemFromSql(sql, parameters, docID, userID, principal, ignoreDelegationPermissions, isInArciveDB, archiveDBDotName, addItemActivity, showSubItems);

			Log.Debug($"Exiting GetItemFromDB for docID: {docID}");

			return result;
		}

		/// <summary>
		/// Returns the current principal and the principals listed in its DelegatesOf that hold
		/// qualifying rights on the document, each at most once. The list stays empty unless
		/// ItemLinkUserNumber is -2 or -3, and -2 keeps at most one entry.
		/// </summary>
		public List<DelegateItem> GetDocUsers(long docID) {
			var principal = PrincipalInfo.GetPrincipal(false, false);
			Log.Debug($"Entering GetDocUsers principalID: {principal.PrincipalID}, docID: {docID}");

			var results = new List<DelegateItem>();
			var ids = new HashSet<long>();
			var delegationIDs = new Dictionary<long, string>();
			// The principal's own name is added first, so a DelegatesOf entry with the same ID
			// does not replace it.
			delegationIDs.Add(principal.PrincipalID, principal.PrincipalName);

			foreach (var delegation in principal.DelegatesOf) {
				if (!delegationIDs.ContainsKey(delegation.ID)) {
					delegationIDs.Add(delegation.ID, delegation.Name);
				}
			}

			var item = EntityBaseCache<Item>.GetItem(docID);
			var itemLinkUserNumber = SettingsModal.Modal.GetServerSettings("ItemLinkUserNumber", 0);

			if (itemLinkUserNumber == -2 || itemLinkUserNumber == -3) {
				if (item == null) {
					var db = GetDB(false);

					// Without a cached item, only rows with the Update right count, keeping one
					// row per principal.
					var updaters = db.FetchWhere<Shared.Web.Common.Entities.TopSql.ABDocRight>(x => x.DocID == docID).ToList();
					var temp = new List<Shared.Web.Common.Entities.TopSql.ABDocRight>();

					foreach (var x in updaters) {
						if (x.AccessRight == (int)ItemAccessRight.Update &&
							delegationIDs.ContainsKey(x.PrincipalID) &&
							!ids.Contains(x.PrincipalID)) {

							ids.Add(x.PrincipalID);
							temp.Add(x);
						}
					}

					if (itemLinkUserNumber == -2) {
						// Every kept row already has the Update right, so the minimum simply
						// selects the first row in fetched order.
						if (temp.Count > 1) {
							var minRight = temp.Min(x => x.AccessRight);
							var firstUpdate = temp.Where(x => x.AccessRight == minRight).FirstOrDefault();
							temp = new List<Shared.Web.Common.Entities.TopSql.ABDocRight> { firstUpdate };
						}
					}

					foreach (var user in temp) {
						// Names come from the delegation map, which every kept row matched.
						results.Add(new DelegateItem { ID = user.PrincipalID, Name = delegationIDs[user.PrincipalID], UserType = 0 });
					}
				}
				else {
					var updaters = new List<ItemUserInfo>();

					// The cached path counts every right when the item is not a draft and only
					// Update rights for drafts, keeping the first row seen per principal.
					foreach (var user in item.ItemUserInfo) {
						if (item.ItemStatus != (int)ItemStatus.Draft || user.AccessRight == (int)ItemAccessRight.Update) {
							if (delegationIDs.ContainsKey(user.PrincipalID) && !ids.Contains(user.PrincipalID)) {
								ids.Add(user.PrincipalID);
								updaters.Add(user);
							}
						}
					}

					if (itemLinkUserNumber == -2) {
						if (updaters.Count > 1) {
							// Here the rights can differ, so the lowest AccessRight value wins and
							// ties go to the earliest row; for example, rights 3, 2, 2 keep the
							// first row with 2.
							var minRight = updaters.Min(x => x.AccessRight);
							var firstUpdate = updaters.Where(x => x.AccessRight == minRight).FirstOrDefault();
							updaters = new List<ItemUserInfo> { firstUpdate };
						}
					}

					foreach (var user in updaters) {
						results.Add(new DelegateItem { ID = user.PrincipalID, Name = delegationIDs[user.PrincipalID], UserType = 0 });
					}
				}
			}

			Log.Debug($"Exiting GetDocUsers for docID: {docID}, result: [{String.Join(",", results.Select(u => u.ID.ToString()))}]");

			return results;
		}
	}
}
