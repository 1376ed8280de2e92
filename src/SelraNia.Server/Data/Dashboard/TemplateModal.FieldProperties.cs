/*
 * Rewrites a template's temporary negative IDs to their saved database IDs during a template save,
 * and prepares related data for that save. UpdateFieldProperties parses a field's properties, has
 * ChangeElaborateConditionNegativeIDs remap the IDs inside its elaborate conditions, and rebuilds
 * the stored JSON through ConvertFieldPropertiesToPropertiesJSON. SaveTemplateFieldsLabels syncs
 * the template's field labels with the database and copies labels of non-private fields to other
 * templates that use the field. The calculated-field methods parse formulas into relation records,
 * and SortTemplateFieldsForSave orders fields so parents come before children and calculated
 * fields come last. The ID maps are keyed by negative IDs, and any ID missing from a map is left
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Resources.Messages;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Calculations;
using System.Linq.Expressions;
using NPoco;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class TemplateModal : BaseModal
    {
        /// <summary>
        /// Remaps the negative IDs in one field's elaborate conditions and writes the rebuilt
        /// properties JSON to dbField. Any exception is logged and swallowed, so the caller's save
        /// continues and dbField is simply not updated.
        /// </summary>
        private void UpdateFieldProperties(ABField dbField, Field field, string propertiesJSON, long templateID, Dictionary<long, long> fieldIDsDic, Dictionary<long, long> fieldLookupValuesDic, NPoco.Database db)
        {
            Log.GetLog().DebugFormat("Entering UpdateFieldProperties for field: {0}, properties: {1}, templateID: {2}", field.FieldID, propertiesJSON, templateID);
            try
            {
#region UpdateFieldProperties
                // The parameter is only checked for emptiness here, and the properties themselves
                // are parsed from the field. When it is empty, nothing is parsed or written.
                if (!string.IsNullOrEmpty(propertiesJSON))
                {
                    field.ParsePropertiesJSON();
                    string eljsonStr = field.GetProperty(FieldPropertiesEnum.elaborate);
                    ElaborateItem elecborateItem = eljsonStr.ToObject<ElaborateItem>();
                    // The elaborate property is written back only when it deserializes to an item
                    // with at least one condition. Otherwise the parsed value passes through
                    // unchanged.
                    if (elecborateItem != null && elecborateItem.Conditions != null && elecborateItem.Conditions.Count > 0)
                    {
                        ChangeElaborateConditionNegativeIDs(field, templateID, elecborateItem.Conditions, fieldIDsDic, fieldLookupValuesDic);
                        field.SetProperty(FieldPropertiesEnum.elaborate, elecborateItem.ToJSON());
                    }
                    // The result is null when the field has no properties, and that null is stored
                    // on dbField.
                    dbField.PropertiesJSON = ConvertFieldPropertiesToPropertiesJSON(ref field);
                    db.Update(dbField);
                }
#endregion
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Error in UpdateFieldProperties for fieldID: " + field.FieldID, ex);
            }
            Log.GetLog().DebugFormat("Exiting UpdateFieldProperties");
        }

        /// <summary>
        /// Walks a condition tree depth-first and edits each Condition in place. QueryGroupItem
        /// nodes recurse into their CriteriaConditions with the same maps, so nested groups of any
        /// depth are remapped.
        /// </summary>
        private void ChangeElaborateConditionNegativeIDs(Field field, long templateID, List<ConditionBase> conditions, Dictionary<long, long> fieldIDsDic, Dictionary<long, long> fieldLookupValuesDic)
        {
            foreach (ConditionBase conditionBase in conditions)
            {
                if (conditionBase is Condition)
                {
                    Condition condition = conditionBase as Condition;
                    long cTmp;
                    // A placeholder template ID is replaced only when the saved templateID is
                    // positive. For example, "-1" with templateID 42 becomes "42", while
                    // non-numeric or positive values stay as they are.
                    if (long.TryParse(condition.TemplateID, out cTmp) && cTmp < 0 && templateID > 0)
                    {
                        condition.TemplateID = templateID.ToString();
                    }
                    long fieldTmp;
                    // For example, Field "-3" with fieldIDsDic {-3: 517} becomes "517". A negative
                    // ID with no entry in the map is left negative.
                    if (long.TryParse(condition.Field, out fieldTmp) && fieldTmp < 0 && fieldIDsDic.ContainsKey(fieldTmp))
                    {
                        condition.Field = fieldIDsDic[fieldTmp].ToString();
                    }
                    // The type check uses the DataType of the field that owns these properties,
                    // not the field the condition points to. Values in a numeric field's
                    // conditions are never remapped.
                    if ((field.DataType == (int)AttributeType.Lookup || field.DataType == (int)AttributeType.ListofValues) && condition.Values != null && condition.Values.Count > 0)
                    {
                        for (int i = 0; i < condition.Values.Count; i++)
                        {
                            long vTemp;
                            // Each value is remapped on its own. For example, ["5", "-2"] with map
                            // {-2: 90} becomes ["5", "90"].
                            if (long.TryParse(condition.Values[i], out vTemp) && vTemp < 0 && fieldLookupValuesDic.ContainsKey(vTemp))
                            {
                                condition.Values[i] = fieldLookupValuesDic[vTemp].ToString();
                            }
                        }
                    }
                }
                else if (conditionBase is QueryGroupItem)
                {
                    ChangeElaborateConditionNegativeIDs(field, templateID, ((QueryGroupItem)conditionBase).CriteriaConditions, fieldIDsDic, fieldLookupValuesDic);
                }
            }
        }

        /// <summary>
        /// Copies only the six recognised property keys into a ParsedFieldProperties object and
        /// serializes it. Other keys in field.Properties are dropped, and the result is null when
        /// the dictionary is null or empty.
        /// </summary>
        private string ConvertFieldPropertiesToPropertiesJSON(ref Field field)
        {
            string propertiesJSON = null;

            Log.GetLog().DebugFormat("Entering ConvertFieldPropertiesToPropertiesJSON, for field: {0}", field.FieldID);
            if (field.Properties != null && field.Properties.Keys.Count > 0)
            {
                var p = new ParsedFieldProperties();
                if (field.Properties.ContainsKey(FieldPropertiesEnum.elaborate.ToString()))
                    p.ElaborateJSON = field.Properties[FieldPropertiesEnum.elaborate.ToString()];
                if (field.Properties.ContainsKey(FieldPropertiesEnum.lstEnumValues.ToString()))
                    p.RangesJSON = field.Properties[FieldPropertiesEnum.lstEnumValues.ToString()];
                if (field.Properties.ContainsKey(FieldPropertiesEnum.history.ToString()))
                    p.History = field.Properties[FieldPropertiesEnum.history.ToString()];
                if (field.Properties.ContainsKey(FieldPropertiesEnum.width.ToString()))
                    p.Width = field.Properties[FieldPropertiesEnum.width.ToString()];
                if (field.Properties.ContainsKey(FieldPropertiesEnum.height.ToString()))
                    p.Height = field.Properties[FieldPropertiesEnum.height.ToString()];
                if (field.Properties.ContainsKey(FieldPropertiesEnum.hide.ToString()))
                    p.Hide = field.Properties[FieldPropertiesEnum.hide.ToString()];

                propertiesJSON = p.ToJSON();
            }
            Log.GetLog().DebugFormat("Exiting ConvertFieldPropertiesToPropertiesJSON, for field: {0}, propertiesJSON: {1}", field.FieldID, propertiesJSON);
            return propertiesJSON;
        }

        /// <summary>
        /// Brings the database labels for template.TemplateID in line with template.FieldsLabels.
        /// It deletes labels missing from the list, remaps negative field and lookup-value IDs,
        /// then updates or inserts each label and pushes it to other templates that share the
        /// field.
        /// </summary>
        private void SaveTemplateFieldsLabels(FullTemplate template, Dictionary<long, long> fieldsDicHistory, Dictionary<long, Dictionary<long, long>> fieldLookupValuesDic, NPoco.Database db)
        {
            Log.GetLog().DebugFormat("Entering SaveTemplateFieldsLabels");

            // An empty list means every stored label of this template is deleted below.
            if (template.FieldsLabels == null)
            {
                template.FieldsLabels = new List<ABFieldsLabel>();
            }

            var dbFieldLabelsDic = db.FetchWhere<ABFieldsLabel>(f => f.TemplateID == template.TemplateID).ToDictionary(f => f.ID, f => f);
            // A stored label is kept only if an incoming label has the same ID. New labels with an
            // ID of 0 or less never match, so they cannot protect a stored row.
            var labelsToDelete = dbFieldLabelsDic.Values.Where(l => template.FieldsLabels.FirstOrDefault(f => f.ID == l.ID) == null).ToList();

            Log.GetLog().DebugFormat("Remove labels: {0}", string.Join(",", dbFieldLabelsDic.Keys));

            // ToDictionary throws if two template fields share a FieldID.
            var dbFieldsDic = template.Fields.ToDictionary(f => f.FieldID, f => f);
            if (labelsToDelete.Count > 0)
            {
                foreach (ABFieldsLabel flabel in labelsToDelete)
                {
                    db.Delete(flabel);
                }
            }

            foreach (ABFieldsLabel flabel in template.FieldsLabels)
            {
                // Only unnamed labels with a negative FieldID are remapped to the saved field ID.
                // An unmapped ID stays negative and is only logged.
                if (String.IsNullOrEmpty(flabel.Name) && flabel.FieldID < 0)
                {
                    if (fieldsDicHistory.ContainsKey(flabel.FieldID))
                    {
                        flabel.FieldID = fieldsDicHistory[flabel.FieldID];
                    }
                    else
                    {
                        Log.GetLog().DebugFormat("Field {0} not exist in template", flabel.FieldID);
                    }
                }
                flabel.TemplateID = template.TemplateID;

                // ValuesLabels maps lookup value IDs to texts. Keys that do not parse as integers
                // are dropped from the rebuilt map.
                if (!String.IsNullOrEmpty(flabel.ValuesLabels))
                {
                    Dictionary<string, string> vlabels = flabel.ValuesLabels.ToObject<Dictionary<string, string>>();
                    Dictionary<string, string> vlabelsUpdated = new Dictionary<string, string>();
                    foreach (string vlkey in vlabels.Keys)
                    {
                        int vlkeyint;
                        if (Int32.TryParse(vlkey, out vlkeyint))
                        {
                            // Any integer key whose text is empty or longer than 250 characters
                            // aborts the whole save with a LogicException.
                            if (string.IsNullOrEmpty(vlabels[vlkey]) || vlabels[vlkey].Length > 250)
                            {
                                throw new LogicException(Errors.ErrorTemplateLookupValueEmpty + " (" + vlkeyint + ")", ServerErrorCodes.DBProblem);
                            }
                            // Positive keys are kept as is. For example, {"12":"Red","-4":"Blue"}
                            // with map {-4: 88} becomes {"12":"Red","88":"Blue"}.
                            if (vlkeyint > 0)
                            {
                                vlabelsUpdated[vlkey] = vlabels[vlkey];
                            }
                            else
                            {
                                //map real value id after save
                                if (fieldLookupValuesDic[flabel.FieldID].ContainsKey(vlkeyint))
                                {
                                    long realID = fieldLookupValuesDic[flabel.FieldID][vlkeyint];
                                    vlabelsUpdated[realID.ToString()] = vlabels[vlkey];
                                }
                            }
                        }
                    }
                    flabel.ValuesLabels = vlabelsUpdated.ToJSON();
                }


                // Updates the existing row through an NPoco snapshot so that only changed columns
                // are written. Labels whose ID is not among this template's rows are inserted
                // instead.
                if (flabel.ID > 0 && dbFieldLabelsDic.ContainsKey(flabel.ID))
                {
                    var dbflabel = dbFieldLabelsDic[flabel.ID];
                    var snapshot = db.StartSnapshot(dbflabel);
                    dbflabel.FieldID = flabel.FieldID;
                    dbflabel.Name = flabel.Name;
                    // Merges the language labels: stored keys missing from the incoming map are
                    // kept, and incoming values win on shared keys. For example, stored
                    // {"en":"A","fr":"B"} with incoming {"en":"C"} becomes {"en":"C","fr":"B"}.
                    if (!string.IsNullOrEmpty(dbflabel.Labels) && !string.IsNullOrEmpty(flabel.Labels))
                    {
                        Dictionary<string, string> dblabelsdic = dbflabel.Labels.ToObject<Dictionary<string, string>>();
                        Dictionary<string, string> labelsdic = flabel.Labels.ToObject<Dictionary<string, string>>();
                        foreach (string key in dblabelsdic.Keys)
                        {
                            if (!labelsdic.ContainsKey(key))
                            {
                                labelsdic.Add(key, dblabelsdic[key]);
                            }
                        }
                        flabel.Labels = labelsdic.ToJSON();
                    }
                    dbflabel.Labels = flabel.Labels;
                    dbflabel.TemplateID = flabel.TemplateID;
                    dbflabel.ValuesLabels = flabel.ValuesLabels;
                    db.Update(dbflabel, snapshot);
                }
                else
                {
                    db.Insert(flabel);
                }

                // Shared, non-private fields spread their labels to every other template that
                // contains them. FieldID -1 and fields outside this template are skipped.
                if (flabel.FieldID != -1 && dbFieldsDic.ContainsKey(flabel.FieldID) && !dbFieldsDic[flabel.FieldID].IsPrivate)
                {
                    var relatedTemplateIDs = db.Fetch<long>("select * from ABTemplateFields where FieldID = @FieldID and TemplateID <> @TemplateID", new { FieldID = flabel.FieldID, TemplateID = template.TemplateID });
                    var templateLabels = db.Fetch<ABFieldsLabel>("select * from ABFieldsLabels where FieldID = @FieldID and TemplateID <> @TemplateID", new { FieldID = flabel.FieldID, TemplateID = template.TemplateID });
                    foreach (long templateID in relatedTemplateIDs)
                    {
                        // Each related template's cached FullTemplate is evicted before its label
                        // is changed, so the next read reloads it.
                        var templateFieldLabel = templateLabels.FirstOrDefault(f => f.TemplateID == templateID);
                        //update field label
                        EntityBaseCache<FullTemplate>.RemoveItem(templateID);
                        // An existing label in the other template gets the new Labels and
                        // ValuesLabels, while its Name is kept. A template with no label for the
                        // field gets a full copy.
                        if (templateFieldLabel != null)
                        {
                            var snapshot = db.StartSnapshot(templateFieldLabel);
                            templateFieldLabel.Labels = flabel.Labels;
                            templateFieldLabel.ValuesLabels = flabel.ValuesLabels;
                            db.Update(templateFieldLabel, snapshot);
                        }
                        else
                        {
                            var newFieldLabel = new ABFieldsLabel()
                            {
                                FieldID = flabel.FieldID,
                                Name = flabel.Name,
                                Labels = flabel.Labels,
                                ValuesLabels = flabel.ValuesLabels,
                                TemplateID = templateID
                            };
                            db.Insert(newFieldLabel);
                        }
                    }
                }
            }

            Log.GetLog().DebugFormat("Exiting SaveTemplateFieldsLabels");
        }

        /// <summary>
        /// Adds to calcFieldRelations the relations found in one field's formula, scanning for AB,
        /// ABC and ABR references in that order. Existing entries are never removed, so calling it
        /// twice for the same field duplicates them.
        /// </summary>
        private void UpdateCalculatedFieldRelationsList(long delegateID, long templateID, long fieldID, ref Dictionary<long, List<ABCalculatedFieldsRelation>> calcFieldRelations, string formula)
        {
            Log.ServerLog.Debug("Entering UpdateCalculatedFieldRelationsList, delegateID: " + delegateID + ", templateID: " + templateID + ", fieldID: " + fieldID + ", formula: " + formula);
            var principal = PrincipalInfo.GetPrincipal(false, false);
            // An empty formula adds nothing, but the current contents are still logged below.
            if (!string.IsNullOrEmpty(formula))
            {
                UpdateCalculatedFieldRelationsListInner(principal.PrincipalID, delegateID, templateID, fieldID, ref calcFieldRelations, formula, "AB");
                UpdateCalculatedFieldRelationsListInner(principal.PrincipalID, delegateID, templateID, fieldID, ref calcFieldRelations, formula, "ABC");
                UpdateCalculatedFieldRelationsListInner(principal.PrincipalID, delegateID, templateID, fieldID, ref calcFieldRelations, formula, "ABR");
            }

            string results = "";
            string sign = "";
            foreach (long key in calcFieldRelations.Keys)
            {
                // Builds a debug string listing every relation for every key. It only feeds the
                // log.
                results = results + sign + string.Join(",", calcFieldRelations[key].Select(x => "{ TemplateID: " + x.TemplateID + ", AffectedField: " + x.AffectedField + ", AffectingField: " + x.AffectingField + "Relation: " + x.Relation + "}"));
                sign = ",";
            }
            Log.ServerLog.Debug("Exiting UpdateCalculatedFieldRelationsList, result: [" + results + "]");
        }

        /// <summary>
        /// Parses references of one relation kind out of the formula and appends a relation for
        /// each one to the list under fieldID. Bracket references such as "[AB_12]" take
        /// precedence, and COUNT/COUNTVALUE arguments are parsed only when the formula has no
        /// bracket reference of this kind.
        /// </summary>
        private void UpdateCalculatedFieldRelationsListInner(long principalID, long delegateID, long templateID, long fieldID, ref Dictionary<long, List<ABCalculatedFieldsRelation>> calcFieldRelations, string formula, string relation)
        {
            try
            {
                // Splits the uppercased formula on the "[AB_" style prefix. "[AB_" does not match
                // "[ABC_" because of the trailing underscore. For example, "[AB_12]+[AB_15]"
                // splits into "", "12]+" and "15]", giving fields 12 and 15.
                var values = formula.ToUpper().Split(new string[] { "[" + relation + "_" }, StringSplitOptions.None).ToList();
                if (values.Count > 1)
                {
                    for (int j = 1; j < values.Count; j++)
                    {
                        var value = values[j].Split(new string[] { "]" }, StringSplitOptions.None).ToList();
                        if (value.Count > 0)
                        {
                            var fieldStr = value[0];
                            long relatedFieldIDd;
                            string relationStr = relation;
                            // An ABR reference holds two numbers, as in "[ABR_7_33]". This gives
                            // relation "ABR_7" to field 33 and also adds an "AB" relation whose
                            // AffectingField is 7.
                            if (relation == "ABR")
                            {
                                var arVal = fieldStr.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                // An ABR reference without exactly two parts is skipped.
                                if (arVal.Count != 2) continue;
                                relationStr = relation + "_" + arVal[0];
                                fieldStr = arVal[1];
                                long relatedTemplateIDd;
                                if (long.TryParse(arVal[0], out relatedTemplateIDd))
                                {
                                    if (!calcFieldRelations.ContainsKey(fieldID))
                                    {
                                        calcFieldRelations.Add(fieldID, new List<ABCalculatedFieldsRelation>());
                                    }
                                    calcFieldRelations[fieldID].Add(new ABCalculatedFieldsRelation() { AffectedField = fieldID, AffectingField = relatedTemplateIDd, Date = DateTime.Now, DelegateID = delegateID, PrincipalID = principalID, TemplateID = templateID, Relation = "AB" });
                                }
                            }
                            // A non-numeric field part adds no relation.
                            if (long.TryParse(fieldStr, out relatedFieldIDd))
                            {
                                if (!calcFieldRelations.ContainsKey(fieldID))
                                {
                                    calcFieldRelations.Add(fieldID, new List<ABCalculatedFieldsRelation>());
                                }
                                calcFieldRelations[fieldID].Add(new ABCalculatedFieldsRelation() { AffectedField = fieldID, AffectingField = relatedFieldIDd, Date = DateTime.Now, DelegateID = delegateID, PrincipalID = principalID, TemplateID = templateID, Relation = relationStr });
                            }
                        }
                    }
                }
                else
                {
                    // Handles function forms such as "COUNT(45,AB)". The text inside the first
                    // parentheses splits into ["45","AB"], the first argument is the field, and
                    // the later arguments name the relation. COUNTVALUE starts matching from the
                    // third argument.
                    if (formula.ToUpper().Contains("COUNTVALUE") || formula.ToUpper().Contains("COUNT"))
                    {
                        bool isCountValue = formula.ToUpper().Contains("COUNTVALUE");
                        values = formula.ToUpper().Split(new string[] { "(", ")" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        if (values.Count > 1)
                        {
                            var val1 = values[1];
                            var params1 = val1.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            if ((isCountValue && params1.Count > 2) || (!isCountValue && params1.Count > 1))
                            {
                                for (int j = isCountValue ? 2 : 1; j < params1.Count; j++)
                                {
                                    // Arguments are not trimmed, so "COUNT(45, AB)" does not match
                                    // because of the space. For ABR, an argument like "ABR_9"
                                    // gives relation "ABR_9" and an extra "AB" relation to 9.
                                    if (params1[j] == relation || (relation == "ABR" && params1[j].Contains(relation + "_")))
                                    {
                                        var relationStr = relation;
                                        if (relation == "ABR")
                                        {
                                            var arVal = params1[j].Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                            if (arVal.Count != 2) continue;
                                            relationStr = relation + "_" + arVal[1];
                                            long relatedFieldR;
                                            if (long.TryParse(arVal[1], out relatedFieldR))
                                            {
                                                if (!calcFieldRelations.ContainsKey(fieldID))
                                                {
                                                    calcFieldRelations.Add(fieldID, new List<ABCalculatedFieldsRelation>());
                                                }
                                                calcFieldRelations[fieldID].Add(new ABCalculatedFieldsRelation() { AffectedField = fieldID, AffectingField = relatedFieldR, Date = DateTime.Now, DelegateID = delegateID, PrincipalID = principalID, TemplateID = templateID, Relation = "AB" });
                                            }
                                        }
                                        var fieldStr = params1[0];
                                        long relatedFieldIDc;
                                        if (long.TryParse(fieldStr, out relatedFieldIDc))
                                        {
                                            if (!calcFieldRelations.ContainsKey(fieldID))
                                            {
                                                calcFieldRelations.Add(fieldID, new List<ABCalculatedFieldsRelation>());
                                            }
                                            calcFieldRelations[fieldID].Add(new ABCalculatedFieldsRelation() { AffectedField = fieldID, AffectingField = relatedFieldIDc, Date = DateTime.Now, DelegateID = delegateID, PrincipalID = principalID, TemplateID = templateID, Relation = relationStr });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parsing failure is logged with the formula and rethrown as a
                // TemplateUpdateFailed LogicException, which aborts the template update.
                Log.ServerLog.Error("UpdateCalculatedFieldRelationsListInner faild! templateID: " + templateID + ", fieldID: " + fieldID + ", formula: " + formula + ", relation: " + relation, ex);
                throw new LogicException(Errors.TemplateUpdateFailed, ServerErrorCodes.DBProblem);
            }
        }

        /// <summary>
        /// Returns the fields in save order: ordinary fields first, then child lookups after their
        /// parents, then calculated fields last.
        /// </summary>
        private List<Field> SortTemplateFieldsForSave(List<Field> fields)
        {
            List<Field> sortedFields = new List<Field>();
            List<Field> childFields = new List<Field>();
            Dictionary<long, Field> dicParentFields = new Dictionary<long, Field>();
            List<Field> calculatedFields = new List<Field>();
            foreach (Field f in fields)
            {
                switch (f.DataType)
                {
                    case (int)AttributeType.Calculated:
                        calculatedFields.Add(f);
                        break;
                    case (int)AttributeType.Lookup:
                    case (int)AttributeType.ListofValues:
                        // A negative ParentID marks a lookup whose parent is saved in this same
                        // batch. Such a lookup is deferred until its parent has been placed.
                        if (f.ParentID < 0)
                        {
                            childFields.Add(f);
                        }
                        else
                        {
                            sortedFields.Add(f);
                            // Only lookup and list fields are registered as parents. A child whose
                            // parent has another type never resolves and ends up in the unsorted
                            // tail. Adding a duplicate FieldID throws.
                            dicParentFields.Add(f.FieldID, f);
                        }
                        break;
                    default:
                        sortedFields.Add(f);
                        break;
                }
            }
            // Each pass places the children whose parent is already placed. For example, with B
            // under A and C under B, where C comes before B, pass 1 places B and defers C, and
            // pass 2 places C.
            while (childFields.Count > 0)
            {
                List<Field> nextChildFields = new List<Field>();
                foreach (Field f in childFields)
                {
                    if (dicParentFields.ContainsKey(f.ParentID))
                    {
                        sortedFields.Add(f);
                        dicParentFields.Add(f.FieldID, f);
                    }
                    else
                    {
                        nextChildFields.Add(f);
                    }
                }
                // When a pass places nothing, the remaining children are appended in their current
                // order and the loop stops. This prevents an endless loop on missing or circular
                // parents.
                if (nextChildFields.Count == childFields.Count)
                {
                    sortedFields.AddRange(nextChildFields);
                    break;
                }
                childFields = new List<Field>(nextChildFields);
            }
            //add calculated fields at the end
            sortedFields.AddRange(calculatedFields);
            return sortedFields;
        }


    }
}
