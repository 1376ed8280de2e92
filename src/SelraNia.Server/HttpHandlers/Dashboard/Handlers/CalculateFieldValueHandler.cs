/*
 * Computes calculated field values for an item that the client posts as JSON, using field
 * definitions and formulas that the client also sends. The item and all of its nested sub-items
 * are indexed by DocID so that formulas can refer to related items. One request either computes a
 * single field given by FieldID, or computes every formula that mentions ABC when IsABC is set.
 * HTML decoding of the item is attempted first, and a failure there is only logged. A single
 * HashSet of field IDs is passed by reference through every GetCaculated call in the request, so
 * whatever the calculation records in it carries over from one field to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Server.Calculations;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using TemplateModal = SelraNia.Server.Data.Dashboard.TemplateModal;
using WebModal = SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Utilities;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class CalculateFieldValueHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);
            // A missing DelegateID (-1) falls back to the caller's own principal ID.
            if (delegateID == -1)
            {
                delegateID = principal.PrincipalID;
            }
            HashSet<long> calcFieldsSet = new HashSet<long>();
            long fieldID = context.GetValue("FieldID", -1L);
            string itemJSON = context.GetValue("Item", "");
            Item item = JSONHelper.ToObject<Item>(itemJSON);
            // These templates, loaded for the delegate, are used only for HTML decoding.
            // GetCaculated loads its own set.
            TemplatesFields templates = TemplateModal.Modal.GetTemplates(delegateID, false, false);
            try
            {
                WebModal.Modal.DecodeHtml(delegateID, item, false, templates);
                WebModal.Modal.DecodeSubItemsHtml(delegateID, item.SubItems, false, templates);
            }
            catch (Exception exc)
            {
                Log.GetLog().Error("CalculateFieldValueHandler - Error decoding html for item: " + item.DocID, exc);
            }
            List<Field> calculatedFieldsDic = JSONHelper.ToObject<List<Field>>(context.GetValue("CalculatedFieldsDic", ""));
            List<FieldsRelation> calculatedFieldRelations = JSONHelper.ToObject<List<FieldsRelation>>(context.GetValue("CalculatedFieldRelations", ""));
            // ToDictionary throws on a duplicate key, so the posted fields must have unique
            // FieldIDs.
            Dictionary<long, Field> calculatedFieldsDicDic = calculatedFieldsDic.ToDictionary(k => k.FieldID, v => v);
            // Relations are keyed as TemplateID_FieldID, for example template 7 and field 42 give
            // "7_42". Each template and field pair must occur once.
            Dictionary<string, FieldsRelation> calculatedFieldRelationsDic = calculatedFieldRelations.ToDictionary(k => k.TemplateID + "_" + k.FieldID);
            Dictionary<long, Item> itemsDic = new Dictionary<long, Item>();
            FillItemsDicWithSubItems(ref itemsDic, item);
            // The root item is added after its sub-items, so it replaces any sub-item that has the
            // same DocID.
            itemsDic[item.DocID] = item;
            bool isABC = context.GetValue("IsABC", false);
            string retObject = "";
            if (fieldID > 0)
            {
                if (calculatedFieldsDicDic.ContainsKey(fieldID))
                {
                    // The formula is looked up under the item's own template ID and the requested
                    // field. That relation key must be present in the posted relations.
                    string value = GetCaculated(delegateID, ref calcFieldsSet, item,
                        calculatedFieldsDicDic,
                        calculatedFieldRelationsDic,
                        calculatedFieldRelationsDic[item.Template.ID + "_" + fieldID].Formula, itemsDic, fieldID);
                    retObject = JSONHelper.ToJSON(value);
                }
                else
                {
                    // A field that is missing from the posted definitions is logged, and "0" is
                    // returned instead of a calculated value.
                    Log.GetLog().Error("GetCalculatedFieldValue throw an exception due to field " + fieldID + " is missing from dictionary");
                    retObject = JSONHelper.ToJSON("0");
                }
            }
            else if (isABC)
            {
                Dictionary<string, string> retDic = new Dictionary<string, string>();
                foreach (KeyValuePair<string, FieldsRelation> calculatedFieldRelation in calculatedFieldRelationsDic)
                {
                    // The match is case-insensitive, so "abc" inside any formula also selects it.
                    // Results are keyed by the relation key, for example "7_42".
                    if (calculatedFieldRelation.Value.Formula.ToUpper().IndexOf("ABC") > -1 && !retDic.ContainsKey(calculatedFieldRelation.Key))
                    {
                        retDic[calculatedFieldRelation.Key] = GetCaculated(delegateID, ref calcFieldsSet, item,
                                calculatedFieldsDicDic,
                                calculatedFieldRelationsDic,
                                calculatedFieldRelation.Value.Formula, itemsDic, calculatedFieldRelation.Value.FieldID);

                    }
                }
                retObject = JSONHelper.ToJSON(retDic);
            }
            // When FieldID is not positive and IsABC is false, retObject is still "", so an empty
            // body is written.
            context.Write(retObject);
        }

        /// <summary>
        /// Walks the tree of sub-items depth first and adds each DocID once. A DocID that is
        /// already present is not descended into again, so an item reached twice in the tree is
        /// handled only once.
        /// </summary>
        private void FillItemsDicWithSubItems(ref Dictionary<long, Item> itemsDic, Item item)
        {
            if (item.SubItems != null)
            {
                foreach (Item subItem in item.SubItems)
                {
                    if (!itemsDic.ContainsKey(subItem.DocID))
                    {
                        itemsDic[subItem.DocID] = subItem;
                        FillItemsDicWithSubItems(ref itemsDic, subItem);
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates one formula and maps pick-list results from lookup keys to lookup IDs.
        /// Templates are loaded for a principal built here with ID 1 and the INTERNALADMIN role,
        /// not for the caller. CalculatedFieldsLogic also receives the delegate's principal, the
        /// UseDateTime setting, a callback for exit-point values and an HTML tag stripper.
        /// </summary>
        private string GetCaculated(long delegateID, ref HashSet<long> calcFieldsSet, Item item, Dictionary<long, Field> calculatedFieldsDic, Dictionary<string, FieldsRelation> calculatedFieldRelationsDic, string formula, Dictionary<long, Item> itemsDic, long fieldID)
        {
            PrincipalItem nonCachedPrincipal = new PrincipalItem
            {
                PrincipalID = 1,
                Role = UserRoleEnum.INTERNALADMIN.ToString()
            };
            bool hasExternalOperand = false;
            PrincipalItem templatesPrincipal = nonCachedPrincipal;
            TemplatesFields templates = TemplateModal.Modal.GetTemplates(templatesPrincipal, -1, false, false);

            CalculatedFieldsLogic calculatedFieldsLogic = new CalculatedFieldsLogic(templates,
               WebModal.Modal.GetCalculatedValueFromExitPoint,
               DashboardModal.Modal.GetPrincipal(delegateID, false, false), DashboardModal.Modal.UseDateTime(), HtmlHelperAspose.HtmlStripTags);
            string value = calculatedFieldsLogic.GetCalculatedValue(delegateID, fieldID, item, formula, calculatedFieldsDic, calculatedFieldRelationsDic, ref calcFieldsSet, itemsDic, ref hasExternalOperand);
            // The dictionary indexer requires fieldID to be in the posted field definitions. The
            // single-field path checks this first; the ABC path relies on the relation's FieldID
            // being present.
            Field field = calculatedFieldsDic[fieldID];
            // For pick lists the calculated value is a lookup key, and the client expects the
            // lookup ID. A value that matches no key is returned unchanged.
            if (field.DataType == (int)DataType.SysPickList || field.DataType == (int)DataType.SysPickListMultiSelect)
            {
                LookupValue lookupValue = field.LookupValues.Find(lv => lv.Key == value);
                if (lookupValue == null)
                {
                    // A numeric result such as "3.00" matches no key, so the part before the first
                    // dot is tried. "3.00" splits into "3" and "00", and "3" is used. Because
                    // empty entries are removed, ".5" yields "5".
                    if (!string.IsNullOrEmpty(value) && value.Contains("."))
                    {
                        string[] valueSplit = value.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                        if (valueSplit.Length > 0 )
                        {
                            value = valueSplit[0];
                            lookupValue = field.LookupValues.Find(lv => lv.Key == value);
                        }
                    }
                }
                if (lookupValue != null)
                {
                    value = lookupValue.ID.ToString();
                }
            }
            return value;
        }

    }
}
