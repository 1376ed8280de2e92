/*
 * Builds the T-SQL batch and parameters that load a set of items by DocID, together with their
 * child items, parents, custom fields, attachments, rights and creator details. The batch can read
 * part of its data from an archive database. The method only returns the SQL and fills the
 * parameters; it does not run them. The external form methods keep ABExternalForm rows through the
 * NPoco Database from GetDB. SaveExternalForm checks the creator's role and template rights,
 * writes the row, and reloads it through GetExternalForm, which builds the form link with
 * GetExternalFormWebUrl. SortItemsAccordingToDocIDsList puts loaded items back into the order of
 * the requested DocIDs.
 */
#region Imports

using NetSqlAzMan.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;

using System.Security.Cryptography;
using System.Reflection.Emit;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using NetSqlAzMan.SqlServerProvider;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Enums;
using System.Web;
using SelraNia.Shared.Web.Common;
using NPoco;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Resources;
using Enums = SelraNia.Shared.Web.Common.Entities.Enums;
using Aspose.Email.Live;
using fastJSON;
using System.Net.Http.Headers;
using System.Net.Http;

#endregion

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {

        public string GetItemsBaseSql(PrincipalItem principal, long userID, List<long> docIDs, Selected selected, out DynamicParameters p, string archiveDatabaseName = "")
        {
            Log.Debug($"Entering GetItemsBaseSql, PrincipalID: {principal.PrincipalID}, userID: {userID}, docID: {string.Join(",", docIDs)}");
            long teamID = -1;
            ModuleTypeEnum module = 0;
            // When selected is null, module stays 0 and teamID stays -1.
            if (selected != null)
            {
                module = selected.ModuleEnum;
                teamID = selected.TeamID;
            }

            p = new DynamicParameters();
            // The IDs are sent as one comma-joined string, and GetLongArrayEx splits it again on
            // the server. For example, [5,9,12] is sent as "5,9,12". An empty list sends an empty
            // string.
            p.Add("@DocIDsString", string.Join(",", docIDs), DbType.String, ParameterDirection.Input);
            // @PrincipalID is used only to pick the per-user reminder and schedule rows in the
            // rights result set.
            p.Add("@PrincipalID", principal.PrincipalID, DbType.Int32, ParameterDirection.Input);
            // The batch returns nine result sets in a fixed order, which the reader of the grids
            // depends on: items, custom fields, attachments, attachment permissions, attachment
            // locks, parents, rights, creator/template, and flow/quick/split flags. Requested docs
            // get SortOrder -1. Their children get their Ordinal, so the requested docs sort
            // first. Children are added only for docs that are not quick docs; a quick doc has the
            // isquickdoc setting and Status 1 or 11. #AllDocIDs adds parents that are not already
            // listed, so custom fields, rights and creator rows also cover those parents.
            string sql = $@"
	SET NOCOUNT ON
	SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED

    DECLARE @SystemUseDateTime INT = CASE WHEN (SELECT TOP (1) SettingValue FROM ABSettings WHERE SettingKey = 'UseDateTime') = 'true' THEN 2 ELSE 1 END
	
    SELECT Value AS DocID
	INTO #MainDocIDs
	FROM GetLongArrayEx(@DocIDsString, ',')

    SELECT DocID, -1 AS SortOrder
	INTO #DocIDs	
	FROM #MainDocIDs

    SELECT I.DocID, D.Status
	INTO #ItemStatus
	FROM #MainDocIDs I
	INNER JOIN {archiveDatabaseName}dbo.ABDocs D ON D.DocID = I.DocID

    SELECT I.DocID, CASE WHEN (CHARINDEX(N'<Setting Name=""isquickdoc"">True</Setting>', (ISNULL(D.Properties,N''))) != 0) AND (S.Status = 1 OR S.Status = 11) THEN 1 ELSE 0 END AS IsQuickDoc
    INTO #IsQuickDoc
    FROM #MainDocIDs I
    INNER JOIN #ItemStatus S ON S.DocID = I.DocID
    INNER JOIN {archiveDatabaseName}dbo.ABDocs D ON D.DocID = I.DocID

    INSERT INTO #DocIDs
    SELECT DC.ChildID, DC.Ordinal
    FROM dbo.ABDocChildren(NOLOCK) DC
    INNER JOIN #MainDocIDs I ON I.DocID = DC.ParentID
    INNER JOIN #IsQuickDoc Q ON Q.DocID = I.DocID AND Q.IsQuickDoc = 0
    ORDER BY DC.ParentID, DC.Ordinal ASC

    SELECT DISTINCT
		DS.DocID 
		,UserID 
		,AccountID 
		,Reminder
		,ScheduledTo
    INTO #DocSettings
	FROM {archiveDatabaseName}dbo.ABDocSettings (NOLOCK) DS 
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
		,DS.Reminder AS ReminderAll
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
	FROM {archiveDatabaseName}dbo.ABDocs (NOLOCK) D
    LEFT JOIN dbo.ABTemplates (NOLOCK) TP ON TP.TemplateID = D.CustomTemplateID
	LEFT JOIN {archiveDatabaseName}dbo.ABTasks (NOLOCK) T ON T.DocID = D.DocID
	LEFT JOIN {archiveDatabaseName}dbo.ABMeetings (NOLOCK) M ON M.DocID = D.DocID
    LEFT JOIN #DocSettings DS ON DS.DocID = D.DocID AND DS.UserID = 0
    INNER JOIN #DocIDs DI ON DI.DocID = D.DocID
    ORDER BY DI.SortOrder
	
    SELECT DISTINCT DC.ParentID AS DocID 
    INTO #ParentIDs
    FROM dbo.ABDocChildren (NOLOCK) DC  
    INNER JOIN #DocIDs I ON I.DocID = DC.ChildID
	
	SELECT DISTINCT DocID INTO #AllDocIDs
    FROM #DocIDs
       
    INSERT INTO #AllDocIDs
    SELECT DISTINCT P.DocID FROM #ParentIDs P WHERE NOT EXISTS (SELECT TOP (1)1 FROM #DocIDs D  WHERE D.DocID = P.DocID)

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
        --,F.DataType
		--,CF.*
		--,CF.FloatValue
		--,F.Name
	FROM {archiveDatabaseName}dbo.ABCustomFields (NOLOCK) CF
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
	FROM {archiveDatabaseName}dbo.ABAttachments (NOLOCK) A
    INNER JOIN #DocIDs I ON I.DocID = A.DocID

	SELECT DISTINCT PermissionID , AttachID , PermissionType , PrincipalID FROM ABAttachentPermissions AP WHERE AttachID IN
	(
		SELECT AttachID 
        FROM ABAttachments A
        INNER JOIN #DocIDs I ON I.DocID = A.DocID
	)

	SELECt DISTINCT AL.*, P1.PrincipalName, P2.PrincipalName AS DelegateName 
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
	FROM ABDocChildren (NOLOCK) DC
	LEFT JOIN {archiveDatabaseName}dbo.ABDocs (NOLOCK) D ON D.DocID = DC.ParentID
    INNER JOIN #ParentIDs PDI ON PDI.DocID = DC.ParentID

    SELECT DISTINCT DR.* INTO #TempDocRights
    FROM V_ABDocRights DR (NOLOCK)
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
	LEFT JOIN {archiveDatabaseName}dbo.ABDocPrincipals DP (NOLOCK) ON DR.DocID = DP.DocID AND DR.PrincipalID = DP.PrincipalID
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
	FROM {archiveDatabaseName}dbo.ABDocs D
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

    DROP TABLE #DocIDs
    DROP TABLE #ParentIDs
    DROP TABLE #AllDocIDs
    DROP TABLE #TempDocRights
    DROP TABLE #DocSettings
    DROP TABLE #MainDocIDs
    DROP TABLE #ItemStatus
    DROP TABLE #IsQuickDoc
";

            // The log joins the DECLARE lines from the parameters with the batch, so the logged
            // text can be pasted and run on its own.
            Log.Debug($"Exiting GetItemsBaseSql, sql: {GetItemsDeclareParamsSql(p, true)}" + sql);
            return sql;
        }

        private string GetItemsDeclareParamsSql(DynamicParameters p, bool hasPrincipal = true)
        {
            string str = $@"
DECLARE @DocIDsString NVARCHAR(MAX) = N'{p.Get<string>("DocIDsString")}'" + (hasPrincipal ? $@"
DECLARE @PrincipalID BigInt = {p.Get<long>("PrincipalID")}" : "");
            return str;
        }

        //Used to keep the order as given by client
        private List<Item> SortItemsAccordingToDocIDsList(List<long> docIDs, List<Item> items)
        {
            Log.DebugFormat("Entering SortItemsAccordingToDocIDsList, docIDs: {0}, items: {1}", string.Join(",", docIDs), string.Join(",", items.Select(x => x.DocID)));
            // If more than one item has the same DocID, only the first one is kept.
            Dictionary<long, Item> itemDic = new Dictionary<long, Item>();
            foreach (var item in items)
            {
                if (!itemDic.ContainsKey(item.DocID))
                {
                    itemDic.Add(item.DocID, item);
                }
            }
            List<Item> sortedItems = new List<Item>();
            // The output follows the order of docIDs. IDs with no loaded item are skipped, and an
            // ID listed twice adds the same item twice. For example, docIDs [7,3,9] with items for
            // 3 and 7 gives [7,3].
            foreach (var id in docIDs)
            {
                if (itemDic.ContainsKey(id))
                {
                    sortedItems.Add(itemDic[id]);
                }
            }
            Log.DebugFormat("Exiting SortItemsAccordingToDocIDsList, sorted items: {0}", string.Join(",", sortedItems.Select(x => x.DocID)));
            return sortedItems;
        }

        public ExternalForm SaveExternalForm(ExternalForm form, bool isDuplicated = false)
        {
            try
            {
                Log.Debug($"Entering SaveExternalForm, FormID: {form.FormID}");
                // A form needs a name, a creator ID of at least 1 and a template ID that is not
                // negative. Otherwise a LogicException is thrown before anything is written.
                if (string.IsNullOrEmpty(form.Name) || form.CreateBy.ID < 1 || form.TemplateID < 0)
                {
                    throw new LogicException(Strings.MissingFieldValuesTitle, ServerErrorCodes.MissingMendatoryField);
                }

                // The list holds nullable values so that Find returns null when no role matches.
                // Roles are compared by their enum name against principal.Role.
                List<UserRoleEnum?> allowedRoles = new List<UserRoleEnum?> { UserRoleEnum.Moderator, UserRoleEnum.Operator, UserRoleEnum.User };
                PrincipalItem principal = DashboardModal.Modal.GetPrincipal(form.CreateBy.ID, true, false);
                if (principal == null || allowedRoles.Find(r => r.ToString() == principal.Role) == null)
                {
                    throw new LogicException(Strings.InvalidRoleInitiator, ServerErrorCodes.MissingMendatoryField);
                }
                FullTemplate template = TemplateModal.Modal.GetTemplate(principal, principal.PrincipalID, form.TemplateID, false);
                // The creator must have a template right of its own, or the template must have a
                // right for principal 1 with AccessRight 2.
                if (template == null ||
                    template.TemplateRights.Find(tr => tr.PrincipalID == principal.PrincipalID ||
                    (tr.PrincipalID == 1 && tr.AccessRight == 2)) == null)
                {
                    throw new LogicException(Strings.InvalidTemplateInitiator, ServerErrorCodes.MissingMendatoryField);
                }

                Database db = GetDB(false);
                ABExternalForm f = null;
                // When editing an existing form, a header or footer that has been replaced removes
                // the old attachment row. It is removed only if its ID is above -1 and its DocID
                // is 0.
                if (form.FormID > 0)
                {
                    f = db.SingleById<ABExternalForm>(form.FormID);
                    if (f.HeaderID != form.Header.ID)
                    {
                        if (f.HeaderID > -1)
                            db.DeleteWhere<ABAttachment>($"AttachID = {f.HeaderID} AND DocID = 0");
                    }
                    if (f.FooterID != form.Footer.ID)
                    {
                        if (f.FooterID > -1)
                            db.DeleteWhere<ABAttachment>($"AttachID = {f.FooterID} AND DocID = 0");
                    }
                }
                else
                {
                    f = new ABExternalForm { Active = true };
                }

                f.Name = form.Name;
                f.Description = form.Description;
                f.CreatedBy = form.CreateBy.ID;
                f.HeaderID = form.Header.ID;
                f.FooterID = form.Footer.ID;
                f.TemplateID = form.TemplateID;
                f.EditorField = form.EditorField;
                f.Language = form.Language;
                f.DateFormat = form.DateFormat;
                f.BackgroundColor = form.BackgroundColor;
                f.Active = form.Active;
                // Fields are stored comma-joined and GetExternalForm splits them on commas, so a
                // field value that contains a comma will not come back as the same list.
                f.Fields = string.Join(",", form.Fields);
                if (form.FormID > 0)
                {
                    db.Save(f);
                }
                else
                {
                    // Duplication applies only to new forms. Each header or footer attachment is
                    // copied into a new row by setting AttachID to -1 before the insert. The new
                    // IDs replace the ones set from form.Header and form.Footer.
                    if (isDuplicated)
                    {
                        ABAttachment attach = null;
                        if (form.Header.ID > -1)
                        {
                            attach = db.SingleById<ABAttachment>(form.Header.ID);
                            attach.AttachID = -1;
                            f.HeaderID = Convert.ToInt64(db.Insert(attach));
                        }

                        if (form.Footer.ID > -1)
                        {
                            attach = db.SingleById<ABAttachment>(form.Footer.ID);
                            attach.AttachID = -1;
                            f.FooterID = Convert.ToInt64(db.Insert(attach));
                        }
                    }
                    // Insert returns the new key, which becomes the FormID that is reloaded below.
                    form.FormID = Convert.ToInt64(db.Insert(f));
                }
                // The form is reloaded so that the caller gets the creator name, the link, and the
                // header and footer names filled in.
                form = GetExternalForm(form.FormID);
            }
            catch (LogicException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                Log.Error("SaveExternalForm failed", ex);
                throw ex;
            }
            Log.Debug($"Exiting SaveExternalForm, FormID: {form.FormID}");
            return form;
        }

        /// <summary>
        /// Builds the client form from the stored row. A null header or footer ID becomes -1. The
        /// creator's name comes from the principal lookup. The link comes from
        /// GetExternalFormWebUrl.
        /// </summary>
        public ExternalForm GetExternalForm(long formID)
        {
            Log.Debug($"Entering GetExternalForm, FormID: {formID}");

            Database db = GetDB(false);
            ABExternalForm f = db.SingleById<ABExternalForm>(formID);
            ExternalForm form = new ExternalForm
            {
                FormID = f.FormID,
                Name = f.Name,
                Description = f.Description,
                CreateBy = new IDNameItem { ID = f.CreatedBy, Name = DashboardModal.Modal.GetPrincipal(f.CreatedBy, false, false).PrincipalName },
                TemplateID = f.TemplateID,
                Header = new IDNameItem { ID = f.HeaderID ?? -1},
                Footer = new IDNameItem{ ID = f.FooterID ?? -1 },
                Active = f.Active,
                EditorField = f.EditorField,
                Language = f.Language,
                DateFormat = f.DateFormat,
                BackgroundColor = f.BackgroundColor,
                Fields = f.Fields.Split(',').ToList(),
                Link = GetExternalFormWebUrl(f.FormID)
            };
            // Attachment names are looked up only for IDs above 0, so -1 and 0 leave the Name
            // unset.
            if (form.Header.ID > 0)
            {
                var param = new { AttachID = form.Header.ID };
                form.Header.Name = db.FirstOrDefault<string>("SELECT Name FROM ABAttachments WHERE AttachID = @AttachID", param);
            }
            if (form.Footer.ID > 0)
            {
                var param = new { AttachID = form.Footer.ID };
                form.Footer.Name = db.FirstOrDefault<string>("SELECT Name FROM ABAttachments WHERE AttachID = @AttachID", param);
            }

            Log.Debug($"Exiting GetExternalForm");
            return form;
        }

        /// <summary>
        /// The base URL comes from the WebUrlCustom server setting for anonymous callers and from
        /// WebUrl for all others. If the setting is empty, the result is a relative path.
        /// </summary>
        private string GetExternalFormWebUrl(long formID)
        {
            Log.Debug($"Entering GetExternalFormWebUrl, FormID: {formID}");

            string webUrl = "";

            if (PrincipalInfo.IsAnonymous())
            {
                webUrl = SettingsModal.Modal.GetServerSettings("WebUrlCustom", "");
            }
            else
            {
                webUrl = SettingsModal.Modal.GetServerSettings("WebUrl", "");
            }

            // For formID 42, the result is the base URL followed by
            // "/DashBoard/ExternalForms/?FormID=42".
            webUrl = webUrl + "/DashBoard/ExternalForms/?FormID=" + formID.ToString();
            Log.Debug($"Exiting GetExternalFormWebUrl, WebUrl: {webUrl}");
            return webUrl;
        }

        /// <summary>
        /// Loads the whole row, changes only Active, and saves the whole row back.
        /// </summary>
        public void SetActiveExternalForm(long formID, bool isActive)
        {
            Log.Debug($"Entering SetActiveExternalForm parameters are: formID: {formID}, isActive: {isActive.ToString()}");

            Database db = GetDB(false);
            ABExternalForm f = db.SingleById<ABExternalForm>(formID);
            f.Active = isActive;
            db.Save(f);

            Log.Debug($"Exiting SetActiveExternalForm");
        }

    }
}
