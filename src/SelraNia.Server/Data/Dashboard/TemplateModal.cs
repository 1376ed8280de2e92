/*
 * Decides whether the current principal may edit templates and fields for a delegate, loads and
 * caches a delegate's templates with all their related data, and bumps a template's timestamp so
 * users holding rights to it are notified. GetTemplates is the hub: it settles whose view to load,
 * reads one multi-result stored procedure, parses JSON columns, builds a TemplatesFields object
 * and caches it and each Field in EntityBaseCache. CanEdit, CanEditField and GetFieldNameByID read
 * that result, and RemoveFromTemplateCache evicts the same key. Parent-document defaults are
 * parsed from server settings once and kept in shared static lists.
 */
using SelraNia.Common;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common;
using SelraNia.Server.Common.Helpers;
using SelraNia.Server.Common.StaticFields;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Resources;
using Dapper;
using fastJSON;
using Microsoft.AspNet.SignalR;
using NetSqlAzMan.Cache;
using Newtonsoft.Json;
using NPoco;
using Syncfusion.XlsIO;
using Syncfusion.XlsIO.Parser.Biff_Records;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security;
using DbType = System.Data.DbType;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class TemplateModal : BaseModal
    {
        /// <summary>
        /// Backing store for Modal; null until the first read of Modal.
        /// </summary>
        private static TemplateModal _Modal { get; set; }

        public static TemplateModal Modal
        {
            get
            {
                // Created on first access and then reused, so callers share one instance.
                if (_Modal == null)
                {
                    _Modal = new TemplateModal();
                }

                return _Modal;
            }
        }
        /// <summary>
        /// Returns a new, unopened connection built from the configured connection string; the
        /// caller owns it.
        /// </summary>
        public SqlConnection GetConn()
        {

            SelraNia.Common.Config.Databases DB = new SelraNia.Common.Config.Databases();
            var conn = new SqlConnection(DB.SelraNia);
            return conn;
        }
        /// <summary>
        /// Returns false without throwing when the current principal is neither the delegate nor
        /// acting for it, but throws SecurityException when access is allowed and the delegate
        /// lacks CreateType. The default templateID of -1 asks only for the general right to create
        /// templates; a real ID also needs that template to appear in the delegate's list with
        /// AccessRight 1.
        /// </summary>
        public bool CanEdit(long delegateID, long templateID = -1)
        {
            Log.ServerLog.Debug($"Entering CanEdit parameters are: delegateID: {delegateID}, templateID: {templateID}");
            var principal = PrincipalInfo.GetPrincipal();
            var canEdit = false;
            if (principal.PrincipalID != delegateID && !principal.DelegatesOf.Exists(i => i.ID == (long)delegateID))
            {
                Log.ServerLog.Debug($"CanEdit PrincipalID: {principal.PrincipalID} is not delegate of DelegateID: {delegateID}");
            }
            else
            {
                var delegat = DashboardModal.Modal.GetPrincipal(delegateID);
                if (!delegat.CreateType)
                {
                    Log.ServerLog.Debug($"CanEdit PrincipalID: {principal.PrincipalID}, Role: {delegat.Role} don't have permission to edit templates");
                    throw new SecurityException($@"You don't have permission to edit templates");
                }
                if (templateID < 0)
                {
                    canEdit = true;
                }
                else
                {
                    // isRefresh true evicts the cached templates and reloads them from the
                    // database, so this check always sees current rights, at the cost of a full
                    // reload on every call.
                    var allowedtemplates = TemplateModal.Modal.GetTemplates(delegateID, true);
                    if (allowedtemplates.TemplatesDic.ContainsKey((long)templateID) && allowedtemplates.TemplatesDic[(long)templateID].AccessRight == 1)
                    {
                        canEdit = true;
                    }
                }
            }
            Log.ServerLog.Debug($"Exiting CanEdit parameters are: value: {canEdit}");
            return canEdit;
        }
        /// <summary>
        /// Unlike CanEdit, either CreateType or UpdateType is enough to get past the role check.
        /// The template right comes from the cached list. For a non-private field the field-level
        /// result replaces the template-level one: a template with AccessRight 1 but no matching
        /// field right still gives false. For a private field the template result alone decides.
        /// </summary>
        public bool CanEditField(long delegateID, long templateID, Field field)
        {
            Log.ServerLog.Debug($"Entering CanEditField parameters are: delegateID: {delegateID}, templateID: {templateID}");
            var principal = PrincipalInfo.GetPrincipal();
            var canEdit = false;
            if (principal.PrincipalID != delegateID && !principal.DelegatesOf.Exists(i => i.ID == (long)delegateID))
            {
                Log.ServerLog.Debug($"CanEditField PrincipalID: {principal.PrincipalID} is not delegate of DelegateID: {delegateID}");
            }
            else
            {
                var delegat = DashboardModal.Modal.GetPrincipal(delegateID);
                if (!delegat.CreateType && !delegat.UpdateType)
                {
                    Log.ServerLog.Error($"PrincipalID: {principal.PrincipalID}, delegateID: {delegateID}, Role: {delegat.Role} don't have permission to edit fields");
                    throw new SecurityException($@"You don't have permission to edit fields");
                }

                // isRefresh false: uses the cached templates when present, so rights changed since
                // caching are not seen until the entry expires or is refreshed.
                var allowedtemplates = TemplateModal.Modal.GetTemplates(delegateID, false);
                if (allowedtemplates.TemplatesDic.ContainsKey(templateID) && allowedtemplates.TemplatesDic[(long)templateID].AccessRight == 1)
                {
                    canEdit = true;
                    Log.ServerLog.Debug($"CanEditField PrincipalID: {delegateID}, has permission to edit public TemplateID: {templateID}");
                }
                else
                {
                    Log.ServerLog.Debug($"CanEditField PrincipalID: {delegateID}, has NO permission to edit public TemplateID: {templateID}");
                }
                // Field rights are matched on both FieldID and the delegate's ID with AccessRight
                // 1; the organizational-unit field from settings passes regardless of rights. With
                // the setting absent its default is -1, which only a field with ID -1 would match.
                if (!field.IsPrivate)
                {
                    if (allowedtemplates.FieldsRights.Exists(i => i.FieldID == field.FieldID && i.PrincipalID == (long)delegateID && i.AccessRight == 1)
                        || field.FieldID == SettingsModal.Modal.GetServerSettings("OrganizationalUnitFieldID", (long)-1))
                    {
                        canEdit = true;
                        Log.ServerLog.Debug($"CanEditField PrincipalID: {delegateID}, has permission to edit public FieldID: {field.FieldID}");
                    }
                    else
                    {
                        Log.ServerLog.Debug($"CanEditField PrincipalID: {delegateID}, has NO permission to edit public FieldID: {field.FieldID}");
                        canEdit = false;
                    }
                }


            }

            Log.ServerLog.Debug($"Exiting CanEditField parameters are: value: {canEdit}");
            return canEdit;
        }
        /// <summary>
        /// Increments the template's TStamp in the database, then queues a TemplateChanged event
        /// for every user returned by GetUsersWithTemplateRights. Any exception is logged and
        /// swallowed, so callers never learn of a failure. Feature usage is logged even when the
        /// template could not be found.
        /// </summary>
        internal void UpdateTimeStamp(long delegateID, long templateID)
        {
            try
            {
                Log.ServerLog.Debug($"Updating Template's {templateID} TStamp");
                var db = GetDB();
                db.Execute($"UPDATE ABTemplates SET TStamp = TStamp + 1 WHERE TemplateID = {templateID}");
                // Passes false as the last argument; the queue only gets an event when a template
                // comes back, otherwise the miss is logged as an error.
                var fullTemplate = GetCachedTemplate(delegateID, templateID, false);
                if (fullTemplate != null)
                {
                    AddToPollingQueue(templateID, GetUsersWithTemplateRights(fullTemplate, db), DistributionEntityTypeEnum.Templates, DistributionEventTypeEnum.TemplateChanged);
                }
                else
                {
                    Log.ServerLog.Error($"Failed updating TStamp for template {templateID}");
                }
                FeatureLogic.Instance.LogFeatureUsage(FeatureCode.TemplateTStamp, templateID, $@"Update TimeStamp by {delegateID}");
            }
            catch (Exception exc)
            {
                Log.ServerLog.Error($@"Failed to update template tstamp!!! template: {templateID} by delegate: {delegateID}", exc);
            }
        }
        /// <summary>
        /// Looks the field up in the delegate's cached templates and returns an empty string when
        /// the field is not among them.
        /// </summary>
        public string GetFieldNameByID(long delegateID, long fieldID) {
            var allowedtemplates = TemplateModal.Modal.GetTemplates(delegateID, false);
            string name = "";
            if (allowedtemplates.FieldsDic.ContainsKey(fieldID)) {
                name = allowedtemplates.FieldsDic[fieldID].Name;
            }
            return name;
        }
        /// <summary>
        /// Joins the three IDs with underscores; e.g. delegate 42 with defaults gives "42_-1_-1".
        /// Every caller in this class passes only delegateID, so the other two parts are always -1
        /// here, and the GroupFieldID setting used by GetTemplates is not part of the key.
        /// </summary>
        private string GetTemplatesCacheKey(long delegateID, long solutionID = -1, long groupFieldID = -1)
        {
            var key = delegateID.ToString() + "_" + solutionID.ToString() + "_" + groupFieldID.ToString();
            return key;
        }

        /// <summary>
        /// Evicts the same default-form key that GetTemplates uses, forcing the next non-refresh
        /// call to reload from the database.
        /// </summary>
        public void RemoveFromTemplateCache(long delegateID)
        {
            var key = GetTemplatesCacheKey(delegateID);
            EntityBaseCache<TemplatesFields>.RemoveItems(key);
        }

        /// <summary>
        /// Resolves the current principal and hands off to the overload that takes it explicitly.
        /// </summary>
        public TemplatesFields GetTemplates(long delegateID, bool isRefresh, bool ignoreDelegationPermissions = false)
        {
            var principal = PrincipalInfo.GetPrincipal();
            return GetTemplates(principal, delegateID, isRefresh, ignoreDelegationPermissions);
        }

        /// <summary>
        /// delegateID -1 means the principal itself. If the principal may not view the delegate's
        /// data, the method falls back to the principal's own templates instead of failing, so the
        /// result may belong to a different ID than was asked for.
        /// </summary>
        public TemplatesFields GetTemplates(PrincipalItem principal, long delegateID, bool isRefresh, bool ignoreDelegationPermissions = false)
        {
            if (delegateID == -1)
                delegateID = principal.PrincipalID;
            var groupFieldID = SettingsModal.Modal.GetServerSettings("GroupFieldID", -1);
            Log.ServerLog.Debug($"Entering GetTemplates parameters are: delegateID: {delegateID} ignoreDelegationPermissions: {ignoreDelegationPermissions}");
            TemplatesFields tf = null;
            // Access is granted to admins, when delegateID is not a delegate of the principal,
            // when any of the delegate or employee relations hold, or when the caller asks to
            // ignore delegation permissions.
            var canGetPermissions = (principal.IsAdmin || !DashboardModal.Modal.IsDelegate(delegateID, principal)
                                                   || DashboardModal.Modal.IsMyDelegate(delegateID, principal)
                                                   || DashboardModal.Modal.IsMyEmployee(delegateID, principal)
                                                   || DashboardModal.Modal.IsMyIndirectEmployee(delegateID, principal)
                                                   || DashboardModal.Modal.IsMyPerformingDelegate(delegateID, principal))
                                    || ignoreDelegationPermissions;
            if (!canGetPermissions)
            {
                Log.ServerLog.Debug("Cannot get delegate permissions, using principal instead.");
                delegateID = principal.PrincipalID;
            }
            var key = GetTemplatesCacheKey(delegateID);

            // On refresh the entry is removed and tf stays null, which forces the database load
            // below; otherwise a cache hit skips it.
            if (isRefresh)
                EntityBaseCache<TemplatesFields>.RemoveItems(key);
            else
                tf = EntityBaseCache<TemplatesFields>.GetItem(key);

            if (tf == null)
            {
                var param = new DynamicParameters();
                // Both IDs are sent as 32-bit integers to the stored procedure.
                param.Add("@PrincipalID", delegateID, dbType: DbType.Int32, direction: ParameterDirection.Input);
                param.Add("@GroupFieldID", groupFieldID, dbType: DbType.Int32, direction: ParameterDirection.Input);


                var conn = GetConn();
                // The result sets come back in a fixed order and the grid reader consumes them one
                // after another, so every Read must stay in this order; inserting, removing or
                // reordering one shifts every later set onto the wrong type.
                using (var multiResults = SqlMapper.QueryMultiple(conn, "WEBGetTemplates", param, commandType: CommandType.StoredProcedure))
                {
                    var templates = multiResults.Read<Template>().ToList();
                    var fields = multiResults.Read<Field>().ToList();
                    // Each field's properties JSON is parsed once here, before the fields are
                    // cached.
                    fields.ForEach(f => f.ParsePropertiesJSON());
                    var fieldsRelations = multiResults.Read<FieldsRelation>().ToList();
                    var lookups = multiResults.Read<LookupValue>().ToList();
                    var defaults = multiResults.Read<FieldDefaults>().ToList();
                    var subTypes = multiResults.Read<SubType>().ToList();
                    var existingSubTypes = multiResults.Read<ExistingSubType>().ToList();
                    var atts = multiResults.Read<TemplateAttachment>().ToList();
                    var previewatts = multiResults.Read<PreviewAttachment>().ToList();
                    var notifyatts = multiResults.Read<NotificationAttachment>().ToList();
                    var rights = multiResults.Read<FieldRight>().ToList();
                    var influencingMappings = multiResults.Read<ABInfluencingMapping>().ToList();
                    var numerators = multiResults.Read<ABNumerator>().ToList();
                    var systemFields = multiResults.Read<ABTemplateSystemField>().ToList();
                    var rules = multiResults.Read<ABRule>().ToList();
                    var listsDb = multiResults.Read<ABList>().ToList();
                    var listValues = multiResults.Read<LookupValue>().ToList();
                    var fieldLists = multiResults.Read<ABFieldList>().ToList();
                    var labels = multiResults.Read<ABFieldsLabel>().ToList();
                    var calcRelations = multiResults.Read<ABCalculatedFieldsRelation>().ToList();
                    var customTabs = multiResults.Read<ABCustomTab>().ToList();
                    // Preview attachments are merged into the template attachment list passed to
                    // TemplatesFields.
                    atts.AddRange(previewatts);
                    // GetParentDocDefaults returns the current static list when it is already set,
                    // so the server settings are parsed only on the first load; assigning back to
                    // the static fields shares the lists across all later loads and principals.
                    var staticProperty = StaticFields.ServerStaticFields.StartDateFromDocParentList = GetParentDocDefaults(StaticFields.ServerStaticFields.StartDateFromDocParentList, "StartDateFromDocParent");
                    var src = StaticFields.ServerStaticFields.CreatorFromDocParentList = GetParentDocDefaults(StaticFields.ServerStaticFields.CreatorFromDocParentList, "CreatorFromDocParent");
                    StaticFields.ServerStaticFields.CreatorForDocParentList = GetParentDocDefaults(StaticFields.ServerStaticFields.CreatorForDocParentList, "CreatorForDocParent");
                    // Without a rule-engine license both the rule rows and every template's Rules
                    // are replaced by empty lists, so no rules reach the client.
                    var isRuleLicense = DashboardModal.Modal.IsLicenseRuleEngine(delegateID);
                    if (!isRuleLicense)
                        rules = new List<ABRule>();
                    templates.ForEach((Template t) =>
                    {
                        t.AllowModifyDate = JSONHelper.ToObject<AllowModifyDate>(t.AllowModifyDateJSON);
                        t.AutoInsertion = JSONHelper.ToObject<AutoInsertion>(t.AutoInsertionJSON);
                        t.Rules = isRuleLicense ? JSONHelper.ToObject<List<ConditionBase>>(t.RulesJSON) : new List<ConditionBase>();
                        t.ClientFlags = JSONHelper.ToObject<ClientFlags>(t.ClientFlagsJSON);
                        // A null or "[]" workflow JSON yields a fresh empty WorkFlowEngine rather
                        // than deserializing an array into an object.
                        t.Workflow = t.WorkflowJSON == null || t.WorkflowJSON == "[]" ? new WorkFlowEngine() : JSONHelper.ToObject<WorkFlowEngine>(t.WorkflowJSON);
                    });

                    var lists = GetLists(listsDb, listValues);
                    tf = new TemplatesFields(templates, fields, fieldsRelations, lookups, defaults, subTypes, atts, numerators, existingSubTypes, staticProperty, src, systemFields, rules, lists, fieldLists, labels, calcRelations, customTabs)
                    {
                        FieldsRights = rights,
                        InfluencingMapping = influencingMappings
                    };

                    // Cache lifetime comes from ItemsCachingTime and defaults to 720 when the
                    // setting is absent.
                    var cacheTTL = SettingsModal.Modal.GetServerSettings("ItemsCachingTime", 12 * 60);

                    EntityBaseCache<TemplatesFields>.SaveItem(key, tf,cacheTTL);
                    // Each field is also cached on its own under its FieldID with the same
                    // lifetime; GetFieldFromDB evicts these entries.
                    foreach (var field in fields)
                    {
                        EntityBaseCache<Field>.SaveItem(field.FieldID, field,
                            cacheTTL);
                    }
                }
            }

            // tf is null only if the load produced nothing; the log then shows an empty ID list.
            var tIDStr = tf != null ? string.Join(",", tf.Templates.Select((Template x) => x.TemplateID.ToString())) : "";
            Log.ServerLog.Debug($"Exiting GetTemplates TemplateIDs: {tIDStr}");

            return tf;
        }

        /// <summary>
        /// Groups list values by their FieldID and attaches each group to the list whose ListID
        /// equals that FieldID. Value and OriginalValue are trimmed in place on the passed objects.
        /// A list with no values gets an empty list, and every list row needs a CreatedOn value
        /// because .Value is read unconditionally.
        /// </summary>
        private List<ABListItem> GetLists(List<ABList> listsDB, List<LookupValue> listValues)
        {
            var lists = new List<ABListItem>();
            var valuesDic = new Dictionary<long, List<LookupValue>>();
            foreach (var l in listValues)
            {
                l.Value = l.Value.Trim();
                l.OriginalValue = l.OriginalValue.Trim();
                if (!valuesDic.ContainsKey(l.FieldID))
                {
                    valuesDic.Add(l.FieldID, new List<LookupValue>());
                }
                valuesDic[l.FieldID].Add(l);
            }
            foreach (var l in listsDB)
            {
                lists.Add(new ABListItem()
                {
                    CreatedBy = l.CreatedBy,
                    CreatedOn = l.CreatedOn.Value,
                    Enabled = l.Enabled,
                    Format = l.Format,
                    ListID = l.ListID,
                    Name = l.Name,
                    ParentID = l.ParentID,
                    LookupValues = valuesDic.ContainsKey(l.ListID) ? valuesDic[l.ListID] : new List<LookupValue>(),
                    Extra = l.Extra,
                    GridFormat = l.GridFormat,
                    TooltipFormat = l.TooltipFormat
                    
                });
            }

            return lists;
        }
        /// <summary>
        /// Parses pairs written as "[templateID,fieldID]" separated by commas, only when
        /// staticProperty is null; a non-null list is returned unchanged. E.g. "[12,34],[56,78]"
        /// splits into "[12", "34]", "[56", "78]" and yields (12,34) and (56,78).
        /// </summary>
        public List<IDLong> GetParentDocDefaults(List<IDLong> staticProperty, string key)
        {
            Log.GetLog().Debug($"Entering GetParentDocDefaults with key: {key}");
            var value = new List<IDLong>();
            try
            {
                if (staticProperty == null)
                {
                    staticProperty = new List<IDLong>();
                    // A missing setting leaves an empty, non-null list, so once the caller stores
                    // it the setting is not read again.
                    string serverSetting = SettingsModal.Modal.GetServerSettings(key, "");
                    Log.GetLog().Debug($"Getting {key} from server settings, value: {serverSetting}");
                    if (!string.IsNullOrEmpty(serverSetting))
                    {
                        var defaultsTempl = serverSetting.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        // Stepping by two reads one pair per pass; the i + 1 bound drops a
                        // trailing unpaired element.
                        for (int i = 0; i + 1 < defaultsTempl.Length; i = i + 2)
                        {
                            long templateID = -1;
                            var templIDStr = defaultsTempl[i].Trim();
                            if (templIDStr.StartsWith("["))
                            {
                                if (!long.TryParse(templIDStr.Substring(1), out templateID))
                                {
                                    Log.GetLog().Error($"Error parsing templateID from {templIDStr}");
                                    // A malformed element stops parsing at that point, keeping the
                                    // pairs already added.
                                    break;
                                }
                            }
                            else
                            {
                                Log.GetLog().Error($"Error parsing templateID from {templIDStr} - input not in the correct format");
                                break;
                            }
                            long fieldID = -1;
                            var fIDStr = defaultsTempl[i + 1].Trim();
                            if (fIDStr.EndsWith("]"))
                            {
                                if (!long.TryParse(fIDStr.Substring(0, (fIDStr.Length - 1)), out fieldID))
                                {
                                    Log.GetLog().Error($"Error parsing fieldID from {fIDStr}");
                                    break;
                                }
                            }
                            else
                            {
                                Log.GetLog().Error($"Error parsing fieldID from {fIDStr} - input not in the correct format");
                                break;
                            }

                            staticProperty.Add(new IDLong
                            {
                                ID = templateID,
                                Value = fieldID
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error($"Error while trying to get Parent doc values from {key}", ex);
                // Any unexpected exception yields an empty list instead of a partially filled one.
                staticProperty = new List<IDLong>();
            }

            value = staticProperty;
            Log.GetLog().Debug($"Exiting GetParentDocDefaults with key: {key}, values count: {(value != null ? value.Count : 0)}");
            return value;
        }

        /// <summary>
        /// Evicts the field's cache entry first, then returns whatever GetField yields for that ID.
        /// </summary>
        public Field GetFieldFromDB(long fieldID)
        {
            EntityBaseCache<Field>.RemoveItem(fieldID);
            return GetField(fieldID);
        }
    }
}
