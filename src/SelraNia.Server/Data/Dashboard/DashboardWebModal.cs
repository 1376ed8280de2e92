/*
 * Recalculates an item's calculated fields after sub items were added to or removed from it, then
 * saves the results. CheckForAffectedCalcFields turns the changed custom fields into a list of
 * affected calculated fields and runs the hierarchy calculation with the new sub items swapped in.
 * It then saves every item that comes back, plus the item itself, under a temporary thread
 * session, and puts the caller's session back afterwards. The smaller methods turn user IDs into
 * ID/name pairs for the CC and To lists and fetch a template.
 */
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.ExitPoints;
using SelraNia.Server.Calculations;
using System;
using System.Data;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Common.Logging;
using SelraNia.Common.Config;
using SelraNia.Shared.Resources;
using System.Web;
using SelraNia.Server.Data.Dashboard.SignalR;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Calculations.Utilities;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
        static readonly object _executeLock = new object();
        static readonly object _ramdorLock = new object();
        private static string stringsEN = null;
        private static string StringsHE = null;

        /// <summary>
        /// The docID keys only decide which custom-field sets are scanned; every relation must
        /// still match item.Template.ID and relation "ABC". The hash set keeps each affected field
        /// once: if docs 10 and 11 both have a custom field that affects field 500, then 500 is
        /// calculated once. Nothing is calculated or saved when no relation matches, and the item
        /// is returned unchanged.
        /// </summary>
        private Item CheckForAffectedCalcFields(long principalID, long delegateID, Item item, TemplatesFields templatesFields, ItemEvent? itemEvent, bool enforceRequiredFields, Dictionary<long, HashSet<long>> itemsCustomFieldDicToCheckForAffectedCalcFields, List<Item> subItems)
        {
            Log.DebugFormat("removed or added sub items, calling CalculateItemHierarchyBeforeSaveInner with all custom fields for docIDs: {0}", String.Join(",", itemsCustomFieldDicToCheckForAffectedCalcFields.Keys));
            List<long> move_fields_to_calculate = new List<long>();
            HashSet<long> alreadyCalculatedFields = new HashSet<long>();
            // Template 1 is requested without the full application data, since only
            // CalculatedFieldsRelations and the calculation input are needed here.
            var templatesFullTemplate = TemplateModal.Modal.GetTemplates(1, false, true); // no need to get full application raw data as we are now checking only cf, for re-calculation of sub items
            foreach (var docID in itemsCustomFieldDicToCheckForAffectedCalcFields.Keys)
            {
                var customFieldsToCheckAffectedCalcField = itemsCustomFieldDicToCheckForAffectedCalcFields[docID];
                var affectedFieldsForDoc = templatesFullTemplate.CalculatedFieldsRelations.Where(x => (x.AffectingField.HasValue) && (x.AffectedField.HasValue) && customFieldsToCheckAffectedCalcField.Contains(x.AffectingField.Value) && x.Relation == "ABC" && (x.TemplateID == item.Template.ID)).Select(x => x.AffectedField.Value).ToList();
                //check only custom fields from item and recalculate only on cf affected, just for removing or adding subjects to the item source
                if (affectedFieldsForDoc.Count > 0)
                {
                    foreach (var field in affectedFieldsForDoc)
                    {
                        if (!alreadyCalculatedFields.Contains(field))
                        {
                            alreadyCalculatedFields.Add(field);
                            move_fields_to_calculate.Add(field);
                        }
                    }
                }
            }

            if (move_fields_to_calculate.Count > 0)
            {
                // The calculation reads item.SubItems, so the passed sub items are swapped in for
                // the call and the original list is put back before saving.
                var originalSubItems = item.SubItems;
                item.SubItems = subItems;

                var itemsToSave = CalculateItemHierarchyBeforeSaveInner(delegateID, ref item, templatesFullTemplate, move_fields_to_calculate, false, false);
                subItems = item.SubItems;
                item.SubItems = originalSubItems;
                // The item is saved together with the items the calculation returned.
                itemsToSave.Add(item);
                if (itemsToSave.Count > 0)
                {
                    // Saves run under session (1, delegateID); the caller's session (delegateID,
                    // principalID) is set again only after the loop.
                    PrincipalInfo.SetThreadSession(1, delegateID);
                    var abSaveItem = false;
                    foreach (var itemSave in itemsToSave)
                    {
                        try
                        {
                            SaveItem(delegateID, 1, itemSave, templatesFields, out abSaveItem, true, false, itemEvent, enforceRequiredFields);
                        }
                        catch (Exception exx)
                        {
                            Log.Error("Error while saving affected item " + itemSave.DocID, exx);
                            var errorObj = new { DocID = item.DocID, AffectedDocID = itemSave.DocID, ErrorMessage = exx.Message, ErrorInfo = exx.StackTrace };
                            SelraNia.Server.Logic.FeatureLogic.Instance.LogFeatureUsage(SelraNia.Common.Logging.FeatureCode.AffectedItemCalculationError, errorObj.ToJSON());
                        }
                    }
                    PrincipalInfo.SetThreadSession(delegateID, principalID);
                }
            }
            return item;
        }
        public List<IDNameItem> GetCcUsers(List<long> ids)
        {
            var usersTo = UserModal.Modal.GetUsersByIDs(ids, -1);
            // Int64.Parse throws if a returned user id is not numeric.
            return usersTo.Select(u => new IDNameItem { ID = Int64.Parse(u.id), Name = u.text }).ToList();
        }
        public List<IDNameItemWithStatus> GetToUsers(List<long> ids)
        {
            var usersTo = UserModal.Modal.GetUsersByIDs(ids, -1);
            // Every To user starts with status 0.
            return usersTo.Select(u => new IDNameItemWithStatus { ID = Int64.Parse(u.id), Name = u.text, Status = 0 }).ToList();
        }
        public FullTemplate GetFullTemplate(long delegateID, long templateID)
        {
            return TemplateModal.Modal.GetTemplate(delegateID, templateID, false);
        }
    }
}
