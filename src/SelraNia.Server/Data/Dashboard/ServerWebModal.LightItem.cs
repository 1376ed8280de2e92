/*
 * Loads dashboard items and the settings around them. Server settings are read on first use and
 * then kept in process-wide static fields, so later calls do not go back to the database. GetItem
 * works out which user is acting (employee, then delegate, then the caller), runs a chain of
 * permission checks and only then calls GetItemInner. A null result is recorded as a forbidden
 * view. GetItemBaseSql builds one multi-result SQL batch for an item, its children and its
 * parents. GetLightItem returns a lighter item from a per-document cache and reloads it from four
 * result sets when the cached copy is missing or stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using NPoco;
using SelraNia.Common.Logging;
using SelraNia.Common.Config;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Archive;
using SelraNia.Server.Common.StaticFields;
using SelraNia.Server.Common;
using SelraNia.Shared.Resources.Enums;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Server.Logic;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
	    #region "Properties"
	    
        #endregion
        #region "Fields"
        /// <summary>
        /// Server logger, set in the constructor and used by every method that logs.
        /// </summary>
        private SelraNia.Common.Logging.Log.InnerLog Log;
        private const String NOT_CALCULATED = "NOT_CALCULATED";
        #endregion

        public ServerWebModal()
        {
            // Log must be set here because all later methods call it without checking for null.
            Log = SelraNia.Common.Logging.Log.ServerLog;
            var archiveLogicModal = ArchiveLogic.Modal;
        }

        /// <summary>
        /// Returns a new SqlConnection that has not been opened, built from the SelraNia connection
        /// string. The caller decides how it is opened and disposed.
        /// </summary>
        public SqlConnection GetConn()
        {
            Databases db = new Databases();
            SqlConnection conn = new SqlConnection(db.SelraNia);
            return conn;
        }

        /// <summary>
        /// Cache entries for templates fields are keyed as principal and solution joined by an
        /// underscore. For example, principal 5 and solution 12 give the key "5_12".
        /// </summary>
        public void DeleteCache(long principalID, long solutionID)
        {
            string key = principalID.ToString() + "_" + solutionID.ToString();
            EntityBaseCache<TemplatesFields>.RemoveItems(key);
        }

        /// <summary>
        /// Lazy, one-time read: once the static field has a value, this method returns it without
        /// touching the settings store. The default 10485760 bytes is 10 × 1024 × 1024, so 10 MB.
        /// </summary>
        public long MaximumAttachmentSize()
        {
            if (StaticFields.ServerStaticFields.MaximumAttachmentSize == null)
            {
                string strSize = SettingsModal.Modal.GetServerSettings("MaximumAttachmentSize", "10485760");
                long maxSize;
                // A stored value that is not a whole number, such as "10MB", fails TryParse. It is
                // logged, and the 10 MB default is used and cached.
                if (!long.TryParse(strSize, out maxSize))

                {
                    Log.Error("maximumAttachmentSize failed to be read from DB - using default of 10 MB");
                    maxSize = 10485760;
                }

                StaticFields.ServerStaticFields.MaximumAttachmentSize = maxSize;
                Log.Debug("Maximum Attachment Size is: " + StaticFields.ServerStaticFields.MaximumAttachmentSize);
            }
            // Value is non-null here: either an earlier call set it or the branch above just did.
            return StaticFields.ServerStaticFields.MaximumAttachmentSize.Value;
        }

        /// <summary>
        /// The whitelist is kept as one normalized string with spaces removed and in lower case.
        /// For example, " PDF, Docx" becomes "pdf,docx". An empty setting is cached as "", which is
        /// not null, so it is not read again.
        /// </summary>
        private string attachmentsWhiteList()
        {
            if (StaticFields.ServerStaticFields.AttachmentsWhiteList == null)
            {
                StaticFields.ServerStaticFields.AttachmentsWhiteList = SettingsModal.Modal.GetServerSettings("AttachmentsWhiteList", "").Replace(" ", "").ToLower();
            }
            return StaticFields.ServerStaticFields.AttachmentsWhiteList;
        }

        /// <summary>
        /// Boolean setting with a default of true, read once and then served from the static field.
        /// </summary>
        private bool AddUpdatesToWebUsers()
        {
            if (StaticFields.ServerStaticFields.AddUpdatesToWebUsers == null)
            {
                StaticFields.ServerStaticFields.AddUpdatesToWebUsers = SettingsModal.Modal.GetServerSettings("AddUpdatesToWebUsers",true);
            }
            return StaticFields.ServerStaticFields.AddUpdatesToWebUsers.Value;
        }

		/// <summary>
		/// Lists each member of a principal that is joined as a group with PrincipalType 2 and
		/// Authentication 1, together with the member's name. This uses the NPoco database from
		/// WebModal, not GetConn.
		/// </summary>
		public List<GroupMember> GroupMembers()
        {
            string sql = @"SELECT GM.GroupID, GM.MemberID, M.PrincipalName AS MemberName
FROM ABGroupMembers GM
INNER JOIN ABPrincipals G ON G.PrincipalID = GM.GroupID AND G.PrincipalType = 2 AND G.Authentication = 1
INNER JOIN ABPrincipals M ON M.PrincipalID = GM.MemberID";
            Database db = WebModal.Modal.GetDB();
            List<GroupMember> groupMembers = db.Fetch<GroupMember>(sql);
            return groupMembers;
        }

        /// <summary>
        /// Returns a SQL batch with ten result sets, to be read in this order: items, custom
        /// fields, attachments, attachment permissions, attachment locks, parents, per-user rights,
        /// creator and template info, flow, quick-doc and split flags, and doc settings.
        /// archiveDatabaseName is pasted in front of "dbo." for the per-document tables, so it must
        /// be empty or end with a dot. For example, "Arch." gives "Arch.dbo.ABDocs". Fields,
        /// principals, templates and doc children always come from the current database.
        /// </summary>
        public string GetItemBaseSql(PrincipalItem principal, long userID, long docID, SelraNia.Shared.Web.Common.Entities.Selected selected, out Dapper.DynamicParameters p,  string archiveDatabaseName = "")
        {
            Log.Debug("Entering GetItemBaseSql, PrincipalID: " + principal.PrincipalID + ", userID: " + userID + ", docID: " + docID);
            long groupBy = -1;
            ModuleTypeEnum module = default(ModuleTypeEnum);
            if (selected != null)
            {
                module = selected.ModuleEnum;
                groupBy = selected.TeamID;
            }
			
            // p is an out parameter: the caller runs the returned SQL with it. @DocID and
            // @PrincipalID are the only parameters the batch refers to.
            p = new Dapper.DynamicParameters();
            p.Add("@DocID", docID, System.Data.DbType.Int32, System.Data.ParameterDirection.Input);
            p.Add("@PrincipalID", principal.PrincipalID, System.Data.DbType.Int32, System.Data.ParameterDirection.Input);
            #region "SQL"
            // #DocIDs holds the root with SortOrder -1, then its children in Ordinal order, so the
            // root sorts first. The children are skipped when the root's Properties mark it as a
            // quick doc and its Status is 1 or 11. #AllDocIDs adds parents that are not already
            // listed, so custom fields, rights and creator info also cover parents.
            // ActualWorkDuration is divided by 24 when the template's Duration, or the UseDateTime
            // fallback (2 if 'true', else 1), equals 1. For example, 48 becomes 2.
            string sql = @"
	SET NOCOUNT ON
	SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

    DECLARE @SystemUseDateTime INT = CASE WHEN (SELECT TOP (1) SettingValue FROM ABSettings WHERE SettingKey = 'UseDateTime') = 'true' THEN 2 ELSE 1 END
    SELECT @DocID AS DocID, -1 AS SortOrder INTO #DocIDs	

    DECLARE @ItemStatus INT = (SELECT TOP (1) Status FROM ABDocs WHERE DocID = @DocID)
    DECLARE @IsQuickDoc BIT = CASE WHEN (CHARINDEX(N'<Setting Name=""isquickdoc"">True</Setting>', (ISNULL((SELECT TOP (1) Properties FROM ABDocs WHERE DocID = @DocID),N''))) != 0) AND (@ItemStatus = 1 OR @ItemStatus = 11) THEN 1 ELSE 0 END

    IF @IsQuickDoc = 0
    BEGIN
		INSERT INTO #DocIDs
		SELECT DC.ChildID, DC.Ordinal
		FROM dbo.ABDocChildren (NOLOCK) DC
		WHERE DC.ParentID = @DocID
		ORDER BY DC.Ordinal ASC
	END
	
	SELECT
		DS.DocID 
		,UserID 
		,AccountID 
		,Reminder
		,ScheduledTo
    INTO #DocSettings
	FROM " + archiveDatabaseName + @"dbo.ABDocSettings (NOLOCK) DS 
    INNER JOIN #DocIDs I ON I.DocID = DS.DocID
	
	SELECT
		DISTINCT
		D.DocID
		,D.Subject
        ,D.TStamp
		,CAST(D.DescriptionHtml AS NVARCHAR(MAX)) AS [Description]
		,D.CreatedOn
		,D.StartDate
		,CASE 
			WHEN D.DocType = 1 THEN T.DueDate
			WHEN D.DocType = 2 THEN M.DueDate
		END AS DueDate
		,D.[Priority]
		,D.Status AS [Status]
        ,D.Status AS [ItemStatus]
		,D.Flags
		,D.DocType
		,D.Reference
		
        ,T.OriginalDueDate
		,D.ModifiedOn
		,D.PublishedDate
        ,CASE 
			WHEN D.ActualWorkDuration IS NOT NULL AND ISNULL(TP.Duration, @SystemUseDateTime) = 1 THEN D.ActualWorkDuration / 24
			ELSE D.ActualWorkDuration
		END AS ActualWorkDuration
        ,dbo.GetUserActualWorkDuration(D.DocID, CASE WHEN ISNULL(TP.Duration, @SystemUseDateTime) = 1 THEN 'false' ELSE 'true' END) AS [UserActualWorkDuration]
		,NULL AS EndDate --Done by Javascript
        ,DI.SortOrder 
        ,CASE 
			WHEN D.DocType = 1 THEN NULL
			WHEN D.DocType = 2 THEN M.SubItems
		END AS SubItemsJSON
	FROM " + archiveDatabaseName + @"dbo.ABDocs (NOLOCK) D
    LEFT JOIN dbo.ABTemplates (NOLOCK) TP ON TP.TemplateID = D.CustomTemplateID
	LEFT JOIN " + archiveDatabaseName + @"dbo.ABTasks (NOLOCK) T ON T.DocID = D.DocID
	LEFT JOIN " + archiveDatabaseName + @"dbo.ABMeetings (NOLOCK) M ON M.DocID = D.DocID
    
    INNER JOIN #DocIDs DI ON DI.DocID = D.DocID
    ORDER BY DI.SortOrder

    SELECT DISTINCT DC.ParentID AS DocID INTO #ParentIDs
    FROM dbo.ABDocChildren (NOLOCK) DC  
    INNER JOIN #DocIDs I ON I.DocID = DC.ChildID
       
    SELECT DocID INTO #AllDocIDs
    FROM #DocIDs
       
    INSERT INTO #AllDocIDs
    SELECT DISTINCT DocID FROM #ParentIDs where DocID NOT IN (SELECT DocID FROM #DocIDs)
	
	SELECT DISTINCT
		CF.DocID
		,CF.FieldID
		,CF.PrincipalID
		,CASE
			WHEN CF.PrincipalID > 1 THEN P.PrincipalName
			ELSE 'No User'
		END AS PrincipalName
		,CASE
			WHEN F.DataType = 1 THEN LTRIM(STR(CF.IntValue)) COLLATE DATABASE_DEFAULT --int
			WHEN F.DataType = 2 THEN REPLACE(CONVERT(VARCHAR(19), CF.DateValue, 120), ' ', 'T') COLLATE DATABASE_DEFAULT --date
			WHEN F.DataType = 3 THEN CAST(CAST(CF.FloatValue AS DECIMAL(38, 2)) AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT --long
		    WHEN F.DataType = 4  THEN CAST(CF.StringValue AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT --string 
			WHEN F.DataType = 5 THEN CASE 
				WHEN FL.ListID IS NULL THEN (SELECT P.LookupValue FROM dbo.ABLookupValues P WHERE P.LookupID = CF.IntValue AND P.FieldID = CF.FieldID) 
				ELSE (SELECT P.LookupValue FROM dbo.ABListValues P WHERE P.LookupID = CF.IntValue AND P.ListID = FL.ListID) 
			END COLLATE DATABASE_DEFAULT --Lookup
			WHEN F.DataType = 6 THEN CASE 
				WHEN FL.ListID IS NULL THEN dbo.GetLookupValuesCustomField(CF.StringValue) 
				ELSE dbo.GetLookupValuesCustomFieldFromList(CF.StringValue) 
			END COLLATE DATABASE_DEFAULT --MultiLookup
			WHEN F.DataType = 7 THEN dbo.GetUserNamesCustomField(CF.StringValue) COLLATE DATABASE_DEFAULT --MultiUser
            WHEN F.DataType = 10 THEN dbo.GetAttachmentsCustomField(CF.StringValue) COLLATE DATABASE_DEFAULT --Attachment
		END AS Value
		,CASE
			WHEN F.DataType = 5 THEN LTRIM(STR(CF.IntValue)) COLLATE DATABASE_DEFAULT
			WHEN F.DataType IN(6,7, 10) THEN CAST(CF.StringValue AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT
            WHEN F.DataType = 4 AND F.Extra = '1' THEN CAST(CF.Extra AS NVARCHAR(MAX)) COLLATE DATABASE_DEFAULT --Rich text
		END AS [Key]
        ,CF.IsManualCalc
        ,CF.PropertiesJSON
        --,F.DataType
		--,CF.*
		--,CF.FloatValue
		--,F.Name
	FROM " + archiveDatabaseName + @"dbo.ABCustomFields (NOLOCK) CF
	INNER JOIN dbo.ABFields (NOLOCK) F ON F.FieldID = CF.FieldID
	INNER JOIN dbo.ABPrincipals (NOLOCK) P ON P.PrincipalID = CF.PrincipalID
    LEFT JOIN dbo.ABFieldList FL ON FL.FieldID = CF.FieldID
    INNER JOIN #AllDocIDs I ON I.DocID = CF.DocID

	SELECT DISTINCT
		A.DocID
		,AttachID
		,Name
		,AttachType
		,AttachedOn
		,AttachedBy
		,AttachedByDelegate
		--,BinaryData
		--,Hash
		,Size
		,DisplayText
        ,TStamp
        , A.FieldId
	FROM " + archiveDatabaseName + @"dbo.ABAttachments (NOLOCK) A
    INNER JOIN #DocIDs I ON I.DocID = A.DocID
   
	SELECT DISTINCT PermissionID , AttachID , PermissionType , PrincipalID FROM ABAttachentPermissions AP WHERE AttachID IN
	(
		SELECT AttachID 
        FROM ABAttachments A
        INNER JOIN #DocIDs I ON I.DocID = A.DocID
	)

	SELECT DISTINCT AL.*, P1.PrincipalName, P2.PrincipalName AS DelegateName 
	FROM ABAttachments A
	INNER JOIN ABAttachmentLocks AL on A.AttachID = AL.AttachID
	INNER JOIN ABPrincipals P1 ON P1.PrincipalID = AL.PrincipalID
	INNER JOIN ABPrincipals P2 ON P2.PrincipalID = AL.DelegateID
	INNER JOIN #DocIDs I ON I.DocID = A.DocID
    
	SELECT DISTINCT
		DC.ParentID AS DocID
		,DC.ParentSubject AS [Subject]
        ,DC.ChildID
        ,D.Status AS [Status]
        ,CASE WHEN D.Properties like '%<Setting Name=""flowtype"">1%' then 1 ELSE 0 END AS FlowType
        ,D.Reference
	FROM dbo.ABDocChildren (NOLOCK) DC
	LEFT JOIN " + archiveDatabaseName + @"dbo.ABDocs (NOLOCK) D ON D.DocID = DC.ParentID
    INNER JOIN #ParentIDs PDI ON PDI.DocID = DC.ParentID

    SELECT DR.* INTO #TempDocRights
    FROM V_ABDocRights DR
    INNER JOIN #AllDocIDs I ON I.DocID = DR.DocID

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
	LEFT JOIN " + archiveDatabaseName + @"dbo.ABDocPrincipals DP (NOLOCK) ON DR.DocID = DP.DocID AND DR.PrincipalID = DP.PrincipalID
	LEFT JOIN dbo.ABFolders F (NOLOCK) ON F.FolderID = DP.FolderID
	LEFT JOIN #DocSettings DS ON DS.DocID = DP.DocID AND DS.AccountID = DP.PrincipalID and DS.UserID = @PrincipalID
	LEFT JOIN ABPrincipals P (NOLOCK) ON P.PrincipalID = DR.PrincipalID
    LEFT JOIN ABPrincipals PD (NOLOCK) ON PD.PrincipalID = DP.PerformingDelegate
	ORDER BY DR.SortIndex

	SELECT DISTINCT
        D.DocID, 
        D.CreatedBy AS CreatedByID, 
        PCB.PrincipalName AS CreatedBy, 
        D.CreatedByDelegate AS CreatedByDelegateID, 
        PCBD.PrincipalName AS CreatedByDelegate, 
        D.FromUser AS FromID,
        PF.PrincipalName AS [From], 
        T.TemplateID, 
        T.Name AS TemplateName
	FROM ABDocs D
	INNER JOIN ABPrincipals PCB ON PCB.PrincipalID = D.CreatedBy
	INNER JOIN ABPrincipals PCBD ON PCBD.PrincipalID = D.CreatedByDelegate
    INNER JOIN ABPrincipals PF ON PF.PrincipalID = D.FromUser
    LEFT JOIN ABTemplates T ON T.TemplateID = D.CustomTemplateID
	INNER JOIN #AllDocIDs I ON I.DocID = D.DocID

    SELECT DISTINCT
        D.DocID,
        CASE WHEN D.DocType = 2 THEN
            CASE WHEN CHARINDEX(N'<Setting Name=""flowtype"">1</Setting>', (ISNULL(D.properties,N''))) != 0 THEN 1 
            ELSE 0 
        END ELSE 0 END AS FlowType,
        CASE WHEN D.DocType = 2 THEN
            CASE WHEN CHARINDEX(N'<Setting Name=""isquickdoc"">True</Setting>', (ISNULL(D.properties,N''))) != 0 THEN 1
            ELSE 0
        END ELSE 0 END AS IsQuickDoc,
        CASE WHEN D.DocType = 1 THEN
            CASE WHEN CHARINDEX(N'<Setting Name=""SplitItem"">1</Setting>', (ISNULL(D.properties,N''))) != 0 THEN 1
            ELSE 0
        END ELSE 0 END AS SplitToRecipients
    FROM ABDocs D
    INNER JOIN #DocIDs I ON I.DocID = D.DocID

    SELECT DISTINCT
		A.DocID
		,A.UserID
		,A.AccountID
		,A.IsDirty
		,A.Reminder AS ReminderDate
		,A.CustomFieldId
		,A.Active
	FROM " + archiveDatabaseName + @"dbo.ABDocSettings (NOLOCK) A
    INNER JOIN #DocIDs I ON I.DocID = A.DocID

    DROP TABLE #DocIDs
    DROP TABLE #ParentIDs
    DROP TABLE #AllDocIDs
    DROP TABLE #TempDocRights
    DROP TABLE #DocSettings
";
            #endregion
            // The logged text puts DECLARE lines with the bound values in front of the batch, so
            // it can be run on its own.
            Log.Debug("Exiting GetItemBaseSql, sql: " + GetItemDeclareParamsSql(p) + sql);
            return sql;
        }

		private string GetItemDeclareParamsSql(Dapper.DynamicParameters p, bool hasPrincipal = true)
        {
            string ret = @"
DECLARE @DocID BIGINT = " + p.Get<long>("DocID") + (hasPrincipal ? @"
DECLARE @PrincipalID BigInt = " + p.Get<long>("PrincipalID") : "");
            return ret;
        }

        /// <summary>
        /// Looks a document up by its Reference text. If more than one row matches, ExecuteScalar
        /// takes the first column of the first row. Any exception is logged and gives -1.
        /// </summary>
        public long GetDocIDByReference(string reference)
        {
            long docID = -1;
            try {
                Database db = GetDB();
                var query = "SELECT DocID FROM ABDocs WHERE Reference = @0";
                var q = db.ExecuteScalar<long>(query, reference);
                docID = q;
            } catch (Exception ex) {
                Log.Error("Error in GetDocIDByReference for reference: " + reference, ex);
                docID = -1;
            }
            return docID;
        }

        /// <summary>
        /// Convenience overload: gets the current principal from PrincipalInfo and passes every
        /// other argument through unchanged.
        /// </summary>
        public Item GetItem(long delegateID, long docID, bool showSubItems = false, long employeeID = -1, bool ignoreDelegationPermissions = false, SelraNia.Shared.Web.Common.Entities.Selected selected = null, bool? isInArciveDB = null, bool addItemActivity = false, bool? isDraft = null, bool useCache = true, bool isDispatcherItem = false)
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);
            var ret = GetItem(principal, delegateID, docID, showSubItems, employeeID, ignoreDelegationPermissions, selected, isInArciveDB, addItemActivity, isDraft, useCache, isDispatcherItem);
            return ret;
        }

        /// <summary>
        /// Permission is granted if any check passes. For example, an admin, an ignore flag, a
        /// target who is not a delegate, a target related to the caller as delegate, employee,
        /// indirect employee or performing delegate, group membership, process manager of the
        /// document, or a dispatcher item. When every check fails, item stays null.
        /// </summary>
        public Item GetItem(PrincipalItem principal, long delegateID, long docID, bool showSubItems = false, long employeeID = -1, bool ignoreDelegationPermissions = false, SelraNia.Shared.Web.Common.Entities.Selected selected = null, bool? isInArciveDB = null, bool addItemActivity = false, bool? isDraft = null, bool useCache = true, bool isDispatcherItem = false)
        {
            long userID = principal.PrincipalID;
            Log.Debug("Entering GetItem parameters are: principalID: " + userID + ", delegateID: " + delegateID + ", docID: " + docID + ", employeeID: " + employeeID + ", ignoreDelegationPermissions: " + ignoreDelegationPermissions);
            Item item = null;
            // The acting user is employeeID if it is set, otherwise delegateID, otherwise the
            // caller. For example, employee -1, delegate 15 and caller 3 give 15; all -1 with
            // caller 3 gives 3.
            long tempUserID = (employeeID != -1 ? employeeID : delegateID);
            tempUserID = (tempUserID != -1 ? tempUserID : userID);
			
            long tmpGroupID;
            ModuleTypeEnum moduleTypeEnum;
            if (selected != null)
            {
	            moduleTypeEnum = selected.ModuleEnum;
	            tmpGroupID = selected.TeamID;
            }
            else
            {
	            moduleTypeEnum = default (ModuleTypeEnum);
	            tmpGroupID = -1;
            }
            Log.Debug("Got Parameters ModuleType: " + moduleTypeEnum + " and GroupID: " + tmpGroupID + " from cookie");

            // The checks run left to right and stop at the first one that passes, so the cheap
            // flag checks come before the lookups.
            if (principal.IsAdmin || ignoreDelegationPermissions || !DashboardModal.Modal.IsDelegate(tempUserID, principal) ||
                DashboardModal.Modal.IsMyDelegate(tempUserID, principal) || DashboardModal.Modal.IsMyEmployee(tempUserID, principal) || DashboardModal.Modal.IsMyIndirectEmployee(tempUserID, principal)
                || DashboardModal.Modal.IsMyPerformingDelegate(tempUserID, principal) || DashboardModal.Modal.IsMyGroup(tmpGroupID, tempUserID, false) || DashboardModal.Modal.IsProcessManagerByDocID(principal, docID) || isDispatcherItem)
            {
                item = GetItemInner(principal, tempUserID, docID, showSubItems, ignoreDelegationPermissions, selected, isInArciveDB, addItemActivity, useCache);
                // isDraft only overrides the loaded value when the caller supplies one; null keeps
                // what GetItemInner set.
                if (item != null && isDraft.HasValue)
                {
                    item.IsDraft = isDraft.Value;
                }
            }

            // A null item means either that no permission check passed or that GetItemInner
            // returned nothing. Both cases are logged as View_Forbidden with the same extra info.
            if (item == null)
            {
                long modGroupID = -1;
                ModuleTypeEnum modModuleTypeEnum = default (ModuleTypeEnum);
                if (selected != null)
                {
	                modModuleTypeEnum = selected.ModuleEnum;
	                modGroupID = selected.TeamID;
                }
                var extraInfo = "PrincipalID: " + userID + ", UserID: " + tempUserID + ", DocID: " + docID + ", ModuleType: " + modModuleTypeEnum + ", GroupID: " + modGroupID;
                FeatureLogic.Instance.LogFeatureUsage(FeatureCode.View_Forbidden, docID, extraInfo);
                Log.Warn("Trying to access item with no permission, " + extraInfo);
            }

            Log.Debug("Exiting GetItem DocID: " + (item == null ? -1 : item.DocID));
            return item;
        }

        /// <summary>
        /// Cached under "LightItem_" plus the document id, for example "LightItem_42". The item is
        /// reloaded when it is not in the cache or when IsItemUpdated reports false for its TStamp.
        /// </summary>
        internal Item GetLightItem(long docID)
        {
            Log.Debug("Entering GetLightItem, docID: " + docID);
            Item item = EntityBaseCache<Item>.GetItem("LightItem_" + docID);
            if (item == null || !IsItemUpdated(docID, item.TStamp))
            {
                item = GetLightItemFromDB(docID);
                // A null load is not cached, so the next call queries the database again.
                if (item != null)
                {
                    EntityBaseCache<Item>.SaveItem("LightItem_" + docID, item, 5, false);
                }
            }
            Log.Debug("Exiting GetLightItem");
            return item;
        }

        private Item GetLightItemFromDB(long docID)
        {
            Log.Debug("Entering GetLightItemFromDB, docID: " + docID);
            Dapper.DynamicParameters p;
            string sql = GetLightItemBaseSql(docID, out p);
            var ret = GetLightItemFromSql(sql, p, docID);
            Log.Debug("Exiting GetLightItemFromDB for docID: " + docID);
            return ret;
        }

        /// <summary>
        /// Runs the light-item batch and reads four result sets in order: Item, FieldValue,
        /// ItemUniqueData and ItemUserInfo. That order must match the SELECTs in
        /// GetLightItemBaseSql, or the mapping will shift.
        /// </summary>
        private Item GetLightItemFromSql(string sql, Dapper.DynamicParameters p, long docID)
        {
            Item item = null;
            SqlConnection conn = GetConn();
            try
            {
	            using (var multi = Dapper.SqlMapper.QueryMultiple(conn, sql, p, commandType: CommandType.Text))
                {
                    var items = multi.Read<Item>(true).ToList();
                    var fields = multi.Read<FieldValue>(true).ToList();
                    var uniqueData = multi.Read<ItemUniqueData>(true).ToList();
                    // User-info rows with a null Name are dropped before SetLightItemInfo builds
                    // the item.
                    var userInfos = multi.Read<ItemUserInfo>(true).Where(x => x.Name != null).ToList();

                    item = SetLightItemInfo(docID, items, fields, uniqueData, userInfos);
                }
            }
            catch (Exception ex)
            {
                // On any failure the error is logged with the connection timeout and the full SQL,
                // and the method returns null instead of throwing.
                Log.Error("GetLightItemFromSql failed for item " + docID + " and timeout " + conn.ConnectionTimeout + "!!!", ex);
                Log.Error("GetItem SQL: " + sql);
            }
            return item;
        }

    }
}
