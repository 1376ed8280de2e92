/*
 * Loads dashboard template definitions and single fields from SQL Server, keeping them in
 * EntityBaseCache for the time set by the ItemsCachingTime server setting. GetTemplate takes a
 * per-template lock and checks the cached copy's TStamp against ABTemplates. If the copy is
 * current and holds a right for the delegate, it returns a JSON clone carrying that access right;
 * otherwise it calls GetTemplateFromDB. GetTemplateFromDB reads the many result sets of the
 * WEBGetTemplates stored procedure in a fixed order, assembles a FullTemplate, and caches both the
 * template and each of its fields. GetField uses the same cache-then-query pattern for one field
 * and attaches its lookup values. The remaining methods list templates, names, rights and process
 * managers, or run exit-point modules over a template dataset.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.JobScheduler;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using Dapper;
using NPoco;
using System.Diagnostics;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Enums;
using SelraNia.Shared.Web.Common.Entities.Views;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using SelraNia;
using SelraNia.Shared;
using SelraNia.Shared.Web.Resources;
using System.Web.UI;
using SelraNia.Shared.Web.Resources.Enums;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class TemplateModal : BaseModal
    {
        public Field GetField(long fieldID, Database db = null)
        {
            // The cache is checked first, so only a miss reaches the database; a cached field is
            // returned as is, without re-reading its lookup values.
            var item = EntityBaseCache<Field>.GetItem(fieldID);
            if (item == null)
            {
                // A caller can pass its own Database; when it passes none, a new one is taken from
                // GetDB(false).
                if (db == null)
                {
                    db = GetDB(false);
                }
                string sql = string.Empty;
                var param = new { FieldID = fieldID };
                try
                {
                    // ISNULL turns a missing ABFieldList row into ListID 0, and the lookup branch
                    // below uses that value to choose between list values and per-field values.
                    sql = @"SELECT 
                            F.FieldID
                            ,F.Name
                            ,F.Description
                            ,F.DataType
                            ,F.LookupParentID AS ParentID
                            ,F.IsPrivate
                            ,F.Extra
                            ,F.Format
                            ,F.IsNumerator
                            ,F.IsReadonly
                            ,F.CreatedBy
                            ,F.CopyUser
                            ,F.ForceComment
                            ,ISNULL(FL.ListID,0) ListID
                            FROM ABFields F
                            LEFT JOIN ABFieldList FL ON F.FieldID = FL.FieldID
                            WHERE F.FieldID = @FieldID";
                    // SingleOrDefault yields null when no row matches, and the null checks further
                    // down rely on this.
                    item = db.SingleOrDefault<Field>(sql, param);
                }
                catch (Exception ex)
                {
                    SelraNia.Common.Logging.Log.GetLog().Error("GetField failed getting field with id: " + fieldID);
                    // The failing field id is logged before the exception is rethrown, so nothing
                    // is cached for this call.
                    throw ex;
                }
                if (item != null)
                {
                    // Only Lookup and MultiLookup fields receive LookupValues; fields of any other
                    // type are cached without them.
                    if (item.DataType == (int)FieldDataType.Lookup || item.DataType == (int)FieldDataType.MultiLookup)
                    {
                        List<LookupValue> lookupValues = new List<LookupValue>();
                        // A positive ListID means the values come from the shared list in
                        // ABListValues. The @FieldID constant column stamps each row with this
                        // field's id, so for field 12 on list 5, every value comes back with
                        // FieldID 12.
                        if (item.ListID > 0)
                        {
                            try
                            {
                                var listParam = new { FieldID = fieldID, ListID = item.ListID };
                                sql = @"
                                SELECT 
	                                @FieldID AS FieldID
	                                ,LV.LookupID AS ID
	                                ,LV.LookupValue AS Value
	                                ,LV.LookupKey AS [Key]
	                                ,LV.ParentLookupID AS ParentID
	                                ,LV.IsDefault
	                                ,LV.Enabled
	                                ,LV.Lock
	                                ,LV.OriginalValue
	                                ,LV.Color
                                FROM ABListValues LV
                                WHERE LV.ListID = @ListID
                                ORDER BY LV.ListID ASC, LV.ParentLookupID ASC, LV.SortOrder ASC";
                                lookupValues = db.Fetch<LookupValue>(sql, listParam);
                            }
                            catch (Exception ex)
                            {
                                SelraNia.Common.Logging.Log.GetLog().Error("GetField failed getting list values for field id: " + fieldID);
                                throw ex;
                            }
                        }
                        else
                        {
                            try
                            {
                                // Without a list, values are read from ABLookupValues by field id,
                                // ordered by parent and then sort order, so children of the same
                                // parent stay together.
                                sql = @"
                                SELECT 
	                                LV.FieldID
	                                ,LV.LookupID AS ID
	                                ,LV.LookupValue AS Value
	                                ,LV.LookupKey AS [Key]
	                                ,LV.ParentLookupID AS ParentID
	                                ,LV.IsDefault
	                                ,LV.Enabled
	                                ,LV.Lock
	                                ,LV.OriginalValue
	                                ,LV.Color
                                FROM ABLookupValues LV
                                WHERE LV.FieldID = @FieldID
                                ORDER BY LV.FieldID ASC, LV.ParentLookupID ASC, LV.SortOrder ASC";
                                lookupValues = db.Fetch<LookupValue>(sql, param);
                            }
                            catch (Exception ex)
                            {
                                SelraNia.Common.Logging.Log.GetLog().Error("GetField failed getting lookup values for field id: " + fieldID);
                                throw ex;
                            }
                        }
                        // If the query returns no rows, the field still gets an empty list, never
                        // null, because lookupValues starts as a new list.
                        item.LookupValues = lookupValues;
                    }

                }
                if (item != null)
                {
                    // Only found fields are cached, so an unknown id goes to the database again on
                    // every call.
                    EntityBaseCache<Field>.SaveItem(fieldID, item, SettingsModal.Modal.GetServerSettings("ItemsCachingTime", 720)); 
                }
            }

            return item;
        }

        public List<TemplateItem> GetTemplates()
        {
            SelraNia.Common.Logging.Log.ServerLog.Debug("Entering GetTemplates");

            List<TemplateItem> templates = new List<TemplateItem>();
            var db = GetDB(false);
            // The XOR with 1 flips the Disabled bit into IsActive: Disabled 1 gives IsActive 0,
            // and Disabled 0 gives IsActive 1.
            templates = db.Fetch<TemplateItem>("SELECT TemplateID AS ID, Name, DocType, (1 ^ Disabled) AS 'IsActive' FROM ABTemplates");

            // ToDictionary throws if two templates share an ID. Sub-templates and fields are added
            // through this index, and those additions show up in the returned list.
            Dictionary<long, TemplateItem> dictionary = templates.ToDictionary(t => t.ID);

            // DISTINCT applies only to the first SELECT, and UNION ALL keeps duplicates. A
            // template whose id appears both as a sub type and as an existing sub type therefore
            // gets that id twice.
            List<SubTemplateItem> subTmps = db.Fetch<SubTemplateItem>(@"
SELECT DISTINCT TemplateID, SubTemplateID 
FROM ABTemplateSubTypes
UNION ALL
SELECT TemplateID, ExistingTemplateID
FROM ABTemplateExistingSubTypes
");

            foreach (SubTemplateItem subT in subTmps)
            {
                // Rows that point at a template missing from ABTemplates are skipped rather than
                // raising a KeyNotFoundException.
                if (dictionary.ContainsKey(subT.TemplateID))
                {
                    dictionary[subT.TemplateID].SubTemplateIDs.Add(subT.SubTemplateID);
                }
            }

            // A field joined to several templates comes back once per template and is added to
            // each of them; only rows with Usage 1 or 2 are read.
            List<FieldItem> fieldsItems = db.Fetch<FieldItem>("SELECT F.FieldID AS ID, Name, DataType, [Enabled] AS 'IsActive', TemplateID, F.IsPrivate FROM ABTemplateFields TF RIGHT JOIN ABFields F ON F.FieldID = TF.FieldID WHERE Usage = 1 OR Usage = 2");

            foreach (FieldItem field in fieldsItems)
            {
                if (dictionary.ContainsKey(field.TemplateID))
                {
                    dictionary[field.TemplateID].FieldItems.Add(field);
                }
            }
            SelraNia.Common.Logging.Log.ServerLog.Debug("Exiting GetTemplates, Templates are: " + string.Join(",", templates.Select(t => t.ID.ToString())));
            return templates;
        }

        /// <param name="cloneResult">Whether the caller gets a copy of the cached template, which it may change.</param>
        public FullTemplate GetCachedTemplate(long delegateID, long templateID, bool dispatcherSubItem = false, bool cloneResult = false)
        {
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false);
            FullTemplate template = this.GetTemplate(principal, delegateID, templateID, dispatcherSubItem);
            // GetTemplate can return the very object stored in the cache (on the database path),
            // so the JSON round trip is what stops the caller's changes from reaching later
            // callers.
            if (cloneResult && template != null)
            {
                template = JSONHelper.ToObject<FullTemplate>(JSONHelper.ToJSON(template));
            }
            return template;
        }

        public string GetTemlateName(long templateID)
        {
            string templateName = string.Empty;
            var db = this.GetDB(false);
            var templateList = db.FetchWhere<ABTemplate>(e => e.TemplateID == templateID);
            // When no template has this id, the name is an empty string; otherwise the first
            // matching row's Name is used.
            if (templateList != null && templateList.Count > 0)
            {
                templateName = templateList[0].Name;
            }
            return templateName;
        }

        public List<IDNameItem> GetTemplateIDNames(List<long> templateIDs = null)
        {
            string ids = string.Empty;
            if (templateIDs != null)
            {
                // When the list is null or empty, ids stays empty, no WHERE clause is added and
                // every template is returned. Joined longs give only digits and commas, for
                // example "3,8".
                ids = string.Join(",", templateIDs);
            }
            SelraNia.Common.Logging.Log.GetLog().DebugFormat("Entering GetTemplateIDNames, templateIDs: {0}", ids);
            var db = GetDB(false);
            string sql = "SELECT TemplateID AS ID, Name FROM ABTemplates";
            if (!string.IsNullOrEmpty(ids))
            {
                sql += " WHERE TemplateID IN(" + ids + ")";
            }
            var templateNames = db.Fetch<IDNameItem>(sql);
            SelraNia.Common.Logging.Log.GetLog().DebugFormat("Exiting GetTemplateIDNames, return value: {0}", "[" + string.Join(",", templateNames.Select(x => "{ ID: " + x.ID + ", Name: " + x.Name + "}")) + "]");
            return templateNames;
        }

        public FullTemplate GetTemplate(long delegateID, long templateID, bool dispatcherSubItem = false)
        {
            // The principal is taken from the current context with GetPrincipal(false), and the
            // principal overload does the rest.
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false);
            return GetTemplate(principal, delegateID, templateID, dispatcherSubItem);
        }

        private bool IsTemplateUpdated(long templateID, int tStamp)
        {
            var db = GetDB(false);
            var param = new { TemplateID = templateID };
            // NOLOCK reads the stamp without waiting for writers, which keeps this check cheap on
            // every cache hit.
            string sql = @"SELECT TStamp FROM ABTemplates (NOLOCK) WHERE TemplateID = @TemplateID";
            int templateDTStamp = db.ExecuteScalar<int>(sql, param);
            return tStamp == templateDTStamp;
        }

        public FullTemplate GetTemplate(PrincipalItem principal, long delegateID, long templateID, bool dispatcherSubItem = false)
        {
            // The flag starts true when ItemsCachingTime is 0, meaning caching is off. Later it is
            // reused to mean "load from the database": it is set on a cache miss or a stale stamp.
            bool cacheingTime = SettingsModal.Modal.GetServerSettings("ItemsCachingTime", 720) == 0;
            FullTemplate item = null;
            object templateLock;
            // Make lock per template, not for all templates
            lock (CacheTemplatesLock)
            {
                // CacheTemplatesLock is itself locked while the per-template lock object is
                // fetched or added. Entries are added but never removed here.
                if (!CacheTemplatesLock.ContainsKey(templateID))
                {
                    CacheTemplatesLock.Add(templateID, new Object());
                }
                templateLock = CacheTemplatesLock[templateID];
            }
            // Requests for the same template run one at a time, so only one of them reloads a
            // stale template; requests for other templates are not blocked.
            lock (templateLock)
            {
                if (!cacheingTime)
                {
                    item = EntityBaseCache<FullTemplate>.GetItem(templateID);
                    if (item == null)
                    {
                        cacheingTime = true;
                    }
                    else
                    {
                        cacheingTime = !IsTemplateUpdated(templateID, item.TStamp);
                    }
                }
                if (cacheingTime)
                {
                    item = GetTemplateFromDB(principal, delegateID, templateID, dispatcherSubItem);
                }
                else
                {
                    // A delegateID of -1 stands for the current principal, as in
                    // GetTemplateFromDB.
                    if (delegateID == -1) { delegateID = principal.PrincipalID; }
                    // This is the same access check as in GetTemplateFromDB, with
                    // dispatcherSubItem also allowing access. When it fails, null is returned
                    // without touching the database.
                    if (!(PrincipalInfo.IsApplicationAdministrator || principal.IsAdmin || !DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID) || DashboardModal.Modal.IsMyPerformingDelegate(delegateID) || dispatcherSubItem))
                    {
                        return null;
                    }
                    var cachedTemplate = item;
                    item = null;
                    // A cached copy is usable only if it holds a right row for this delegate. It
                    // is cloned before AccessRight is set, so the per-delegate right never changes
                    // the shared cached object.
                    foreach (var templateRights in cachedTemplate.TemplateRights)
                    {
                        if (templateRights.PrincipalID == delegateID)
                        {
                            item = JSONHelper.ToObject<FullTemplate>(JSONHelper.ToJSON(cachedTemplate));
                            item.AccessRight = templateRights.AccessRight;
                            break;
                        }
                    }
                    if (item == null)
                    {
                        // When the cached rights have no row for the delegate, the template is
                        // reloaded, and that reload also replaces the cache entry.
                        item = GetTemplateFromDB(principal, delegateID, templateID, dispatcherSubItem);
                    }
                }
            }
            return item;
        }

        public FullTemplate GetTemplateFromDB(PrincipalItem principal, long delegateID, long templateID, bool dispatcherSubItem = false)
        {
            SelraNia.Common.Logging.Log.ServerLog.Debug("Entering GetTemplate parameters are: delegateID: " + delegateID + ", templateID: " + templateID + ", dispatcherSubItem: " + dispatcherSubItem.ToString());

            // A delegateID of -1 means the current principal, and that id is then used for the
            // stored procedure, the rights and the license check.
            if (delegateID == -1) { delegateID = principal.PrincipalID; }

            FullTemplate template = null;
            // A templateID of zero or less, or a failed access check, skips all queries, and null
            // is returned.
            if (templateID > 0)
            {
                if ((PrincipalInfo.IsApplicationAdministrator || principal.IsAdmin || !DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID) || DashboardModal.Modal.IsMyPerformingDelegate(delegateID)) || dispatcherSubItem)
                {

                    var param = new DynamicParameters();
                    // Both ids are sent as Int32 parameters to the WEBGetTemplates stored
                    // procedure.
                    param.Add("@PrincipalID", delegateID, DbType.Int32, ParameterDirection.Input);
                    param.Add("@TemplateID", templateID, DbType.Int32, ParameterDirection.Input);
                    var conn = GetConn();
                    // The stored procedure returns many result sets, and Read must consume them in
                    // exactly this order. Adding, removing or moving one Read shifts every set
                    // after it onto the wrong type.
                    using (var multi = SqlMapper.QueryMultiple(conn, "WEBGetTemplates", param, commandType: CommandType.StoredProcedure))
                    {
                        // Each Read(true) buffers the whole set. If the first set is empty, none
                        // of the following sets are read and the template stays null.
                        var templateList = multi.Read<FullTemplate>(true).ToList();

                        if (templateList.Count > 0)
                        {
                            template = templateList[0];
                            // Several settings arrive as JSON text columns and are turned into
                            // objects here.
                            template.AllowModifyDate = template.AllowModifyDateJSON.ToObject<AllowModifyDate>();
                            template.ApprovalProcess = template.ApprovalProcessJSON.ToObject<ApprovalProcess>();
                            template.AutoInsertion = template.AutoInsertionJSON.ToObject<AutoInsertion>();
                            template.Rules = template.RulesJSON.ToObject<List<ConditionBase>>();
                            template.Fields = multi.Read<Field>(true).ToList();
                            template.Fields.ForEach((f) => f.ParsePropertiesJSON());
                            template.FieldRelations = multi.Read<FieldsRelation>(true).ToList();
                            // These lookup values are held back until the lists have also been
                            // read. They are then handed to SetLookupValuesToFieldsAndSubTypes
                            // along with the list items.
                            var fieldValuesLookups = multi.Read<LookupValue>(true).ToList();
                            template.FieldDefaults = multi.Read<FieldDefaults>(true).ToList();
                            template.SubTypes = multi.Read<SubType>(true).ToList();
                            template.SubTypes.ForEach(st => st.AutoInsertionData = st.AutoInsertionDataJSON.ToObject<AutoInsertionData>());

                            template.ExistingSubTypes = multi.Read<ExistingSubType>(true).ToList();
                            template.TemplateAttachments = multi.Read<TemplateAttachment>(true).ToList();
                            // Preview and notification attachments come in their own result sets.
                            // They are appended to TemplateAttachments only after all sets have
                            // been read.
                            List<PreviewAttachment> previewTemplateAttachments = multi.Read<PreviewAttachment>(true).ToList();
                            List<NotificationAttachment> notificationTemplateAttachments = multi.Read<NotificationAttachment>(true).ToList();

                            template.FieldsRights = multi.Read<FieldRight>(true).ToList();
                            //Mapping
                            template.InfluencingMapping = multi.Read<ABInfluencingMapping>(true).ToList();

                            template.Numerators = multi.Read<ABNumerator>(true).ToList();

                            template.TemplateSystemFields = multi.Read<ABTemplateSystemField>(true).ToList();

                            List<ABRule> allowedRules = multi.Read<ABRule>(true).ToList();

                            List<ABList> lists = multi.Read<ABList>(true).ToList();
                            List<LookupValue> listValues = multi.Read<LookupValue>(true).ToList();
                            List<ABFieldList> fieldLists = multi.Read<ABFieldList>(true).ToList();
                            template.FieldsLabels = multi.Read<ABFieldsLabel>(true).ToList();
                            List<ABCalculatedFieldsRelation> fieldCalulations = multi.Read<ABCalculatedFieldsRelation>(true).ToList();
                            template.CustomTabs = multi.Read<ABCustomTab>(true).ToList();
                            template.TemplateAttachments.AddRange(previewTemplateAttachments);
                            template.TemplateAttachments.AddRange(notificationTemplateAttachments);
                            // GetLists combines the list rows and their values into list items;
                            // the field-to-list links in fieldLists let the next call attach them.
                            List<ABListItem> listItems = this.GetLists(lists, listValues);
                            template.SetLookupValuesToFieldsAndSubTypes(fieldValuesLookups, listItems, fieldLists);
                            // Rights come from a separate query for all principals on the
                            // template, not from the stored procedure. GetTemplate uses them to
                            // decide whether a cached copy can serve a delegate.
                            template.TemplateRights = this.GetTemplateRights(delegateID, template.TemplateID);
                            template.ClientFlags = template.ClientFlagsJSON.ToObject<ClientFlags>();

                            // A null WorkflowJSON, or one equal to "[]", gives an empty
                            // WorkFlowEngine instead of being parsed.
                            template.Workflow = template.WorkflowJSON != null && template.WorkflowJSON != "[]" ? template.WorkflowJSON.ToObject<WorkFlowEngine>() : new WorkFlowEngine();
                        }
                    }
                    if (template != null)
                    {
                        // Without the rule engine license for this delegate, Rules is emptied
                        // before caching, and the cached template keeps the emptied list.
                        var isLRE = DashboardModal.Modal.IsLicenseRuleEngine(delegateID);
                        if (!isLRE)
                        {
                            template.Rules = new List<ConditionBase>();
                        }
                        // Each field is cached on its own, so a later GetField for the same id can
                        // skip its queries.
                        foreach (var f in template.Fields) { EntityBaseCache<Field>.SaveItem(f.FieldID, f, SettingsModal.Modal.GetServerSettings("ItemsCachingTime", 720)); }
                        EntityBaseCache<FullTemplate>.SaveItem(templateID, template, SettingsModal.Modal.GetServerSettings("ItemsCachingTime", 720));
                    }
                }
            }
            // The exit log shows -1 when no template was built.
            SelraNia.Common.Logging.Log.ServerLog.Debug("Exiting GetTemplate, templateID: " + (template != null ? template.TemplateID : -1));
            return template;
        }

        private List<TemplateRight> GetTemplateRights(long delegateID, long templateID)
        {
            var param = new { PrincipalID = delegateID, TemplateID = templateID };
            // The INNER JOIN drops right rows whose principal is missing from ABPrincipals, so
            // PrincipalName is always filled.
            string sql = @"
			SELECT
				TR.TemplateID
				,TR.PrincipalID
				,P.PrincipalName
				,TR.AccessRight
			FROM dbo.ABTemplateRights TR
			INNER JOIN dbo.ABPrincipals P ON P.PrincipalID = TR.PrincipalID
			WHERE TR.TemplateID = @TemplateID
			";
            var db = GetDB(false);
            var templateRights = db.Fetch<TemplateRight>(sql, param);
            return templateRights;
        }

        public List<long> GetProcessManagersByDocID(long docID)
        {
            var param = new { DocID = docID };
            string sql = @"
			SELECT
				T.ProcessManagers
			FROM dbo.ABTemplates T
			INNER JOIN ABDocs D ON T.TemplateID = D.CustomTemplateID
			WHERE DocID = @DocID
			";
            var db = GetDB(false);
            // ProcessManagers is read as text for the template of the given document. When no
            // document matches, an empty list is returned.
            var list = db.Fetch<string>(sql, param);
            if (list.Count > 0)
            {
                // The text is split on commas with empty entries removed, so "3,,7" gives [3, 7].
                // An entry that is not a number makes long.Parse throw a FormatException.
                List<long> processManagers = list[0]
                                 .Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries)
                                 .Select(long.Parse)
                                 .ToList();
                return processManagers;
            }
            return new List<long>();
        }

        private bool RunExitPoint(long delegateID, ref CTemplateDataset templateDataset, EntityEvent itemEvent)
        {
            // The modules are loaded on every call, and the static overload's result replaces the
            // caller's dataset through the ref parameter; the return value is always true.
            IList<IExitPointModule<IEntityEvents>> modules = ExitPointsManager.Instance.LoadModules<IEntityEvents>();
            templateDataset = RunExitPoint(delegateID, templateDataset, itemEvent, modules);
            return true;
        }

        private static CTemplateDataset RunExitPoint(long delegateID, CTemplateDataset templateDataset, EntityEvent itemEvent, IList<IExitPointModule<IEntityEvents>> modules)
        {
            var w = new Stopwatch();
            w.Start();

            // The exit-point context is built from the current principal together with the
            // delegate.
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false);
            ExitPointContext exitPointContext = StandAloneLogic.CreateExitPointContext(principal.PrincipalID, delegateID);

            foreach (IExitPointModule<IEntityEvents> module in modules)
            {
                IExitPointResult<DataSet> result;
                try
                {
                    // A module can replace the dataset through ref, and the next module receives
                    // the replaced one.
                    result = module.Instance.BeforeTypeEvent(exitPointContext, itemEvent, ref templateDataset);
                }
                catch (Exception ex)
                {
                    // If a module throws, its error is handled and the loop moves on to the next
                    // module, skipping result handling for the one that failed.
                    StandAloneLogic.HadleExitPointError(module, ex);
                    continue;
                }
                StandAloneLogic.HandleExitPointResult(module, itemEvent, result);
            }
            w.Stop();

            // The timing covers all modules together, not each one on its own.
            StandAloneLogic.TraceExitPointTiming(modules, itemEvent, w.ElapsedMilliseconds);

            return templateDataset;
        }
    }
}
