/*
 * Loads the external form definitions, and runs the calculated-field engine over an item and its
 * sub-items before they are saved. GetExternalForms maps every form row to an ExternalForm, then
 * fills header and footer names with one shared attachment query. CalculateItemHierarchyBeforeSave
 * puts the caller's sub-item list on the item for the duration of the run. It picks the calculated
 * fields that need recalculating by comparing against the old item, and runs CalculatorEngine
 * through the inner method. Changed sub-items are merged back by Reference, and only changed items
 * outside the hierarchy are returned. GetCalculatedValueFromExitPoint is handed to the engine as a
 * callback for formulas that name an exit point module.
 */
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Logging;
using SelraNia.Server.Calculations;
using SelraNia.Server.Common;
using SelraNia.Server.Common.Helpers;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.Web.Common;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using Aspose.Cells;
using Aspose.Email;
using Aspose.Email.Exchange;
using Aspose.Email.Mail;
using Aspose.Slides;
using Aspose.Words;
using Aspose.Words.Saving;
using Elasticsearch.Net;
using fastJSON;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client.Hubs;
using Microsoft.JScript;
using Microsoft.Win32;
using Nest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPoco;
using OfficeOpenXml;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.XPath;
using System.Xml.Xsl;
using Attachment = Aspose.Email.Mail.Attachment;



namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal: BaseModal
    {
        /// <summary>
        /// Returns every external form row as an ExternalForm, with header and footer names
        /// resolved in a second pass so that all attachment names come from a single query.
        /// </summary>
        public List<ExternalForm> GetExternalForms()
        {
            Log.Debug("Entering GetExternalForms");
            List<ExternalForm> retVal = new List<ExternalForm>();
            Database db = GetDB(false);
            // Fetches every row with no filter, so inactive forms are included and the Active flag
            // is only copied across.
            List<Shared.Web.Common.Entities.TopSql.ABExternalForm> fetchRes = db.Fetch<SelraNia.Shared.Web.Common.Entities.TopSql.ABExternalForm>().ToList();
            foreach (Shared.Web.Common.Entities.TopSql.ABExternalForm item in fetchRes)
            {
                try
                {
                    // Null header or footer IDs become -1, which the later id > 0 filters use to
                    // skip the name lookup. Fields is split on commas, so "A,B" becomes ["A","B"].
                    // The creator name costs one GetPrincipal call per row.
                    ExternalForm form = new ExternalForm()
                    {
                        FormID = item.FormID,
                        Name = item.Name,
                        Description = item.Description,
                        TemplateID = item.TemplateID,
                        CreateBy = new IDNameItem() { ID = item.CreatedBy, Name = DashboardModal.Modal.GetPrincipal(item.CreatedBy, false, false).PrincipalName },
                        Header = new Shared.Web.Common.Entities.IDNameItem() { ID = (item.HeaderID != null ? (long)item.HeaderID : -1) },
                        Footer = new Shared.Web.Common.Entities.IDNameItem() { ID = item.FooterID != null ? (long)item.FooterID : -1 },
                        Active = item.Active,
                        EditorField = item.EditorField,
                        Language = item.Language,
                        DateFormat = item.DateFormat,
                        BackgroundColor = item.BackgroundColor,
                        Fields = item.Fields.Split(',').ToList(),
                        Link = GetExternalFormWebUrl(item.FormID)
                    };
                    retVal.Add(form);
                }
                catch (Exception ex)
                {
                    // Logs the offending row as JSON and rethrows, so a single row that fails to
                    // map aborts the whole list rather than being skipped.
                    Log.Error("GetExternalForms failed! ABExternalForm: " + SelraNia.Shared.Web.Common.Helpers.JSONHelper.ToJSON(item));
                    throw ex;
                }


            }

            // Header and footer IDs are gathered into one list because both point into
            // ABAttachments, so a single IN query resolves both kinds.
            List<long> headerFooterIDS = retVal.Select(f => f.Header.ID).Where(id => id > 0).ToList();
            headerFooterIDS.AddRange(retVal.Select(f => f.Footer.ID).Where(id => id > 0).ToList());
            // Skips the query entirely when no form has a header or footer, which also avoids
            // building an empty IN list.
            if (headerFooterIDS.Count > 0)
            {
                List<Shared.Web.Common.Entities.IDNameItem> fetchHeadersRes = db.Fetch<Shared.Web.Common.Entities.IDNameItem>("SELECT AttachID AS ID, Name FROM ABAttachments WHERE AttachID IN(" + string.Join(",", headerFooterIDS) + ")");
                foreach (ExternalForm form in retVal)
                {
                    if (form.Header.ID > 0)
                    {
                        // If the attachment row is not found, the name stays null while the ID is
                        // kept.
                        Shared.Web.Common.Entities.IDNameItem headerRes = fetchHeadersRes.Where(a => a.ID == form.Header.ID).FirstOrDefault();
                        form.Header.Name = headerRes?.Name;
                    }
                    if (form.Footer.ID > 0)
                    {
                        Shared.Web.Common.Entities.IDNameItem footerRes = fetchHeadersRes.Where(a => a.ID == form.Footer.ID).FirstOrDefault();
                        form.Footer.Name = footerRes?.Name;
                    }
                }
            }

            Log.Debug("Exiting GetExternalForms");
            return retVal;
        }
        /// <summary>
        /// Runs the calculations for an item before it is saved. Both item and subItems are passed
        /// by ref. On return, subItems holds the sub-item list as updated by the engine, and
        /// item.SubItems is set back to the list it had on entry. The result is the changed items
        /// that belong outside this hierarchy, or every changed item when subItemsByDB is set.
        /// </summary>
        public List<Shared.Web.Common.Entities.Item> CalculateItemHierarchyBeforeSave(long delegateID, ref Shared.Web.Common.Entities.Item item, Shared.Web.Common.Entities.Item oldItem, ref List<Shared.Web.Common.Entities.Item> subItems, bool subItemsChanged = false, bool subItemsByDB = false, bool handleInfluencing = false)
        {
            Log.DebugFormat("Entering CalculateItemHierarchyBeforeSave, delegateID: {0}, docID: {1}", delegateID, item.DocID);

            //prepare
            Shared.Web.Common.Entities.Templates.TemplatesFields templateFields = TemplateModal.Modal.GetTemplates(1, false, true);//SystemUser have permissions on all items
            // Keeps the item's own sub-item list so it can be put back once the caller's subItems
            // have been used for the run.
            List<Shared.Web.Common.Entities.Item> preItemSubItems = item.SubItems;
            // The caller's sub-items are attached first, so that both the field selection and the
            // engine see the sub-items that are about to be saved.
            item.SubItems = subItems;
            // The field list is computed before the engine runs, because it compares the unsaved
            // values with oldItem, and the engine may change those values.
            List<long> fieldIDs = GetFieldIDsForCalculation(item, oldItem, templateFields, subItemsChanged);

            //calculate
            List<Shared.Web.Common.Entities.Item> retVal = CalculateItemHierarchyBeforeSaveInner(delegateID, ref item, templateFields, fieldIDs, subItemsByDB, handleInfluencing);

            //un-prepare
            subItems = item.SubItems;
            // Restores the original list, so the caller receives the calculated sub-items only
            // through the ref subItems parameter.
            item.SubItems = preItemSubItems;

            Log.DebugFormat("Exiting CalculateItemHierarchyBeforeSave, changed items: {0}", string.Join(",", retVal.Select(x => x.DocID)));
            return retVal;
        }
        /// <summary>
        /// Wires this class's methods and the helper methods into a DelegateWrapper as engine
        /// callbacks. It builds a CalculatorEngine from the templates, the principal of delegateID
        /// and the DashboardModal UseDateTime value, then post-processes the changed items the
        /// engine returns.
        /// </summary>
        private List<Shared.Web.Common.Entities.Item> CalculateItemHierarchyBeforeSaveInner(long delegateID, ref Shared.Web.Common.Entities.Item item, Shared.Web.Common.Entities.Templates.TemplatesFields templateFields, List<long> fieldIDs, bool subItemsByDB = false, bool handleInfluencing = false)
        {
            Log.DebugFormat("Entering CalculateItemHierarchyBeforeSaveInner, delegateID: {0}, docID: {1}", delegateID, item.DocID);
            DelegateWrapper delegateWrapper = new DelegateWrapper();
            delegateWrapper.GetCalculatedValueFromExitPoint = new GetCalculatedValueFromExitPoint(GetCalculatedValueFromExitPoint);
            delegateWrapper.GetCcUsers = new GetCcUsers(GetCcUsers);
            delegateWrapper.GetToUsers = new GetToUsers(GetToUsers);
            delegateWrapper.GetFullTemplate = new GetFullTemplate(GetFullTemplate);
            delegateWrapper.ReplaceBookmarkValues = new ReplaceBookmarkValues(ItemNumeratorHelper.Instance.ReplaceBookmarkValues);
            delegateWrapper.StripHtml = new StripHtml(HtmlHelperAspose.HtmlStripTags);
            delegateWrapper.CreateItemAsAdmin = new CreateItemAsAdmin(CreateItemAsAdmin);
            CalculatorEngine calculatorEngine = new CalculatorEngine(delegateWrapper, templateFields, DashboardModal.Modal.GetPrincipal(delegateID, false, false), DashboardModal.Modal.UseDateTime());
            // Only the field IDs chosen by GetFieldIDsForCalculation are recalculated.
            // handleInfluencing and subItemsByDB are passed through to the engine unchanged.
            List<Shared.Web.Common.Entities.Item> retVal = calculatorEngine.GetCalculatedItems(item, fieldIDs, handleInfluencing, subItemsByDB);
            // With subItemsByDB every changed item is returned as is. Otherwise the changed
            // sub-items are first written into item.SubItems, and only items outside the hierarchy
            // are returned.
            List<Shared.Web.Common.Entities.Item> changedItemsNotInHierarchy = subItemsByDB ? retVal: GetNewChangedItemFromCalculations(item, retVal);
            Log.DebugFormat("Exiting CalculateItemHierarchyBeforeSaveInner, changed items: {0}, changed items that are not paret of the hierarchy: {1}", string.Join(",", retVal.Select(x => x.DocID)), string.Join(",", changedItemsNotInHierarchy.Select(x => x.DocID)));
            return changedItemsNotInHierarchy;
        }
        /// <summary>
        /// Splits the engine's changed items into ones that replace an entry in item.SubItems,
        /// matched by Reference, and ones returned to the caller. Example: sub-items with
        /// references A and B, and changed items [root, B, X]: B replaces index 1, the root is
        /// dropped, and [X] is returned. This mutates item.SubItems in place.
        /// </summary>
        private List<Shared.Web.Common.Entities.Item> GetNewChangedItemFromCalculations(Shared.Web.Common.Entities.Item item, List<Shared.Web.Common.Entities.Item> changedItems)
        {
            List<Shared.Web.Common.Entities.Item> retVals = new List<Shared.Web.Common.Entities.Item>();
            Dictionary<string, int> itemReferenceToIndexDictionary = new Dictionary<string, int>();
            if (item.SubItems != null)
            {
                for (int i = 0; i < item.SubItems.Count; i++)
                {
                    // Uses the indexer, not Add, so duplicate References do not throw and the last
                    // index with a given Reference wins.
                    itemReferenceToIndexDictionary[item.SubItems[i].Reference] = i;
                }
            }
            foreach (Shared.Web.Common.Entities.Item changedItem in changedItems)
            {
                // A changed copy of the root item itself is neither merged nor returned.
                if (changedItem.Reference != item.Reference)
                {
                    if (itemReferenceToIndexDictionary.ContainsKey(changedItem.Reference))
                    {
                        item.SubItems[itemReferenceToIndexDictionary[changedItem.Reference]] = changedItem;
                    }
                    else
                    {
                        retVals.Add(changedItem);
                    }
                }
            }
            return retVals;
        }
        /// <summary>
        /// Resolves a formula through a named exit point module. The result is "0" when the formula
        /// has no [ab_func_ marker. Example: for "X [AB_FUNC_Rate] Y", the lowercase split gives
        /// "rate] y", and the name becomes "rate". Only the first marker in the formula is used.
        /// </summary>
        public string GetCalculatedValueFromExitPoint(long delegateID, long fieldID, Shared.Web.Common.Entities.Item item, string formula)
        {
            Log.Debug($"Entering GetCalculatedValueFromExitPoint, delegateID: {delegateID}, fieldID: {fieldID}, docID: {item.DocID}, formula: {formula}");
            string retVal = "0";
            // The marker test works on a lowercased copy, so the marker matches in any case, but
            // the original formula is what gets passed to the module.
            if (formula.ToLower().Contains("[ab_func_"))
            {
                string[] items = formula.ToLower().Split(new string[] { "[ab_func_" }, StringSplitOptions.None);
                if (items.Length > 1)
                {
                    Log.Debug($"Getting ExitPoint name from {items[1]}");
                    string[] exitPointNames = items[1].Split(new string[] { "]" }, StringSplitOptions.None);
                    if (exitPointNames.Length > 0)
                    {
                        string exitPointName = exitPointNames[0];
                        Log.Debug($"ExitPoint name: {exitPointName}");
                        // Modules are loaded on every call, and names are compared after
                        // lowercasing, so "Rate" and "rate" select the same module.
                        List<IExitPointModule<ICalculatedFieldsEvents>> exitPoints = ExitPointsManager.Instance.LoadModules<ICalculatedFieldsEvents>().ToList();
                        IExitPointModule<ICalculatedFieldsEvents> exitPointModule = exitPoints.Find(i => i.Name.ToLower() == exitPointName);                        
                        if (exitPointModule != null)
                        {
                            try
                            {
                                // A result with Error status is turned into an exception carrying
                                // the module's Reason. That exception goes through the same
                                // log-and-rethrow path as exceptions thrown by the module.
                                IExitPointResult<string> res = exitPointModule.Instance.CalculateField(delegateID, fieldID, item, formula);
                                if (res.Status != ExitPointStatus.Error)
                                {
                                    retVal = res.Value;
                                }
                                else
                                {
                                    throw new Exception(res.Reason);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Error while calculating value from ExitPoint " + exitPointName + ", Error: " + ex.Message, ex);
                                throw ex;
                            }
                        }
                        else
                        {
                            // Lists the names of the loaded modules in the log before throwing, so
                            // a misspelled function name in a formula can be traced.
                            Log.Error($"ExitPoint with name: " + exitPointName + @" doesn't exists, The available loaded exitPoints are: [" + string.Join(",", exitPoints.Select(m=>m.Name)) + "]");
                            throw new Exception("ExitPoint with name: " + exitPointName + " doesn't exists");
                        }
                    }
                }
            }
            Log.Debug($"Exiting GetCalculatedValueFromExitPoint, res: {retVal}");
            return retVal;
        }
        /// <summary>
        /// Chooses which calculated fields of the item's template to recalculate. A field with no
        /// value in oldItem, or a call with no oldItem at all, is always included. A field that
        /// already has an old value is included only if its new value differs according to its data
        /// type, or if one of the formula conditions applies. The result is empty when the
        /// template, the values or the relation data are missing.
        /// </summary>
        private List<long> GetFieldIDsForCalculation(Shared.Web.Common.Entities.Item item, Shared.Web.Common.Entities.Item oldItem, Shared.Web.Common.Entities.Templates.TemplatesFields templateFields, bool subItemsChanged = false)
        {
            Dictionary<long, Shared.Web.Common.Entities.Templates.FieldValue> oldDic = new Dictionary<long, Shared.Web.Common.Entities.Templates.FieldValue>();
            if (oldItem != null && oldItem.FieldsValues != null)
            {
                foreach (Shared.Web.Common.Entities.Templates.FieldValue fi in oldItem.FieldsValues)
                {
                    // Uses the indexer, so if the old item has the same field twice, the last
                    // value wins.
                    oldDic[fi.FieldID] = fi;
                }
            }
            List<long> retVal = new List<long>();
            if ((item.Template != null) && (item.Template.ID > 0) && (item.FieldsValues != null) && (templateFields != null) && (templateFields.FieldsRelationsDic != null))
            {
                //take all relevent fields from the fieldsrelations
                List<Shared.Web.Common.Entities.Templates.FieldsRelation> relevantFieldRelations = templateFields.FieldRelations.Where(f => f.TemplateID == item.Template.ID && f.Enabled).ToList();
                foreach (Shared.Web.Common.Entities.Templates.FieldsRelation field in relevantFieldRelations)
                {
                    //leave only calculated fields
                    if (templateFields.FieldsRelationsDic.ContainsKey((item.Template.ID) + "_" + (field.FieldID)))
                    {
                        if (oldDic.ContainsKey(field.FieldID))
                        {
                            // A field missing from the new values is treated as having a null key
                            // and value, so clearing a field counts as a change.
                            Shared.Web.Common.Entities.Templates.FieldValue fv = item.FieldsValues.FirstOrDefault(f => f.FieldID == field.FieldID) ?? new Shared.Web.Common.Entities.Templates.FieldValue { Key = null, Value = null, FieldID = field.FieldID };
                            Shared.Web.Common.Entities.Templates.FieldsRelation fieldRelation = templateFields.FieldsRelationsDic[(item.Template.ID) + "_" + fv.FieldID];
                            //get the new value of the key and the value
                            string keyNew = string.IsNullOrEmpty(fv.Key) ? "" : fv.Key;
                            string keyOld = string.IsNullOrEmpty(oldDic[fv.FieldID].Key) ? "" : oldDic[fv.FieldID].Key;
                            string valueNew = string.IsNullOrEmpty(fv.Value) ? "" : fv.Value;
                            string valueOld = string.IsNullOrEmpty(oldDic[fv.FieldID].Value) ? "" : oldDic[fv.FieldID].Value;
                            Shared.Web.Common.Entities.Templates.Field fieldToCompare = templateFields.Fields.FirstOrDefault(a => a.FieldID == field.FieldID);
                            bool calculationNotNeeded = true;
                            if (fieldToCompare != null)
                            {
                                switch (fieldToCompare.DataType)
                                {
                                    case (int)SelraNia.Shared.Web.Common.Entities.EnumHelper.DataType.TEXT:
                                    case (int)SelraNia.Shared.Web.Common.Entities.EnumHelper.DataType.BOOLEAN:
                                    case (int)SelraNia.Shared.Web.Common.Entities.EnumHelper.DataType.LINK:
                                        // For text, boolean and link fields only Value is
                                        // compared, so a change that touches only Key does not
                                        // trigger recalculation.
                                        if (valueNew != valueOld)
                                        {
                                            retVal.Add(fv.FieldID);
                                            calculationNotNeeded = false;
                                        }
                                        break;
                                    case (int)SelraNia.Shared.Web.Common.Entities.EnumHelper.DataType.INT:
                                        // Values that fail to parse fall back to 0, so "5" and
                                        // "5.0" compare equal, and so do "abc" and "".
                                        float valueNewFloat = 0;
                                        float valueOldFloat = 0;
                                        float.TryParse(valueNew, out valueNewFloat);
                                        float.TryParse(valueOld, out valueOldFloat);
                                        if (valueNewFloat != valueOldFloat)
                                        {
                                            retVal.Add(fv.FieldID);
                                            calculationNotNeeded = false;
                                        }
                                        break;
                                    case (int)SelraNia.Shared.Web.Common.Entities.EnumHelper.DataType.SINGLE_SELECT:
                                    case (int)SelraNia.Shared.Web.Common.Entities.EnumHelper.DataType.DATE:
                                        // For single-select and date fields only Key is compared,
                                        // so a change in the displayed Value alone is ignored.
                                        if (keyNew != keyOld)
                                        {
                                            retVal.Add(fv.FieldID);
                                            calculationNotNeeded = false;
                                        }
                                        break;
                                    case (int)SelraNia.Shared.Web.Common.Entities.EnumHelper.DataType.MULTI_SELECT:
                                        // Keys are sorted before comparing, so a reordered
                                        // selection such as "3,1" versus "1,3" is not a change.
                                        string sorterKeyNew = string.Join(",", keyNew.Split(',').OrderBy(q => q));
                                        string sorterKeyOld = string.Join(",", keyOld.Split(',').OrderBy(q => q));
                                        if (sorterKeyNew != sorterKeyOld)
                                        {
                                            retVal.Add(fv.FieldID);
                                            calculationNotNeeded = false;
                                        }
                                        break;
                                    // Data types not listed here are never added by comparison,
                                    // but they can still be added by the formula rule below.
                                    default:
                                        break;
                                }
                            }
                            else
                            {
                                // When the field definition is not found, both key and value are
                                // compared, because the data type is unknown.
                                if ((keyNew != keyOld) || (valueNew != valueOld))
                                {
                                    retVal.Add(fv.FieldID);
                                    calculationNotNeeded = false;
                                }
                            }

                            // An unchanged field is still recalculated when it has a formula and
                            // one of three things holds: its manual-calc flag was toggled, its
                            // formula uses today(), which can change from day to day, or the
                            // sub-items changed and the formula contains "abc_". All formula
                            // checks are case-insensitive.
                            if (calculationNotNeeded && !string.IsNullOrEmpty(fieldRelation.Formula) && (fv.IsManualCalc != oldDic[fv.FieldID].IsManualCalc || fieldRelation.Formula.ToLower().IndexOf("today()") > -1 || (subItemsChanged && fieldRelation.Formula.ToLower().IndexOf("abc_") > -1)))
                            {
                                retVal.Add(fv.FieldID);
                            }
                        }
                        else
                        {
                            retVal.Add(field.FieldID);
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Records, once per sub-item DocID, the set of field IDs to check later for affected
        /// calculated fields. The first call for a DocID wins. An empty set is not stored, so that
        /// sub-item is examined again on a later call.
        /// </summary>
        private void FillCustomFieldsToCheckAffectedCalcField(Dictionary<long, HashSet<long>> subItemsCustomFieldDicToCheckForAffectedCalcFields, Shared.Web.Common.Entities.Item subItem, TemplatesFields templatesFields)
        {
            if (!subItemsCustomFieldDicToCheckForAffectedCalcFields.ContainsKey(subItem.DocID))
            {
                HashSet<long> customFieldSet = new HashSet<long>();
                // The sub-item's own field values are preferred. When it has none, the fields come
                // from its template's relations instead.
                if (subItem.FieldsValues != null && subItem.FieldsValues.Count > 0)
                {
                    foreach (FieldValue fv in subItem.FieldsValues)
                    {
                        if (!customFieldSet.Contains(fv.FieldID))
                        {
                            customFieldSet.Add(fv.FieldID);
                        }
                    }
                }
                else
                {
                    List<FieldsRelation> relations = templatesFields.FieldRelations.Where(fr => fr.TemplateID == subItem.Template.ID).ToList();
                    foreach (FieldsRelation fr in relations)
                    {
                        // Only enabled relations that are not Hidden are taken, so hidden fields
                        // of a sub-item with no values are never checked.
                        if (fr.Enabled && fr.Usage != (int)EnumHelper.Usage.Hidden && !customFieldSet.Contains(fr.FieldID))
                        {
                            customFieldSet.Add(fr.FieldID);
                        }
                    }
                }
                if (customFieldSet.Count > 0)
                {
                    Log.DebugFormat("FillCustomFieldsToCheckAffectedCalcField - Adding docID {0} to subItemsCustomFieldDicToCheckForAffectedCalcFields with custom fields set {1} to later check affected calculated fields", subItem.DocID, string.Join(",", customFieldSet));
                    subItemsCustomFieldDicToCheckForAffectedCalcFields.Add(subItem.DocID, customFieldSet);
                }
            }
        }
    }
}
