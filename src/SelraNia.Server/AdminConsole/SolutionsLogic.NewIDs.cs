/*
 * Rewrites the references inside copied solution items from old IDs to new ones. Each mapping is a
 * dictionary from an old ID to its new ID, and every lookup here keeps the old value when the
 * dictionary has no entry, so unmapped references pass through unchanged. Conditions are walked
 * recursively through nested groups and changed in place, columns have their field IDs replaced in
 * place, and format strings are parsed for embedded field IDs that can then be mapped. The GetNew
 * helpers map a single ID and differ only in the names they write to the debug log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NPoco;
using SelraNia.Common.Logging;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Views;

namespace SelraNia.Server.AdminConsole
{
    public partial class SolutionsLogic : BaseModal
    {
        #region [ Create Current Solution ]

        /// <summary>
        /// Collects each number that follows the prefix and ends at the next "]". The text before
        /// the first prefix is skipped, and each later piece is cut at its first "]" and kept only
        /// if it parses as a long. With prefix "[F", the format "A[F12] B[Fx] C[F7]" splits into "A
        /// ", "12] B ", "x] C " and "7]", which yields [12, 7]. A format without the prefix gives
        /// an empty list, and suffix is only logged.
        /// </summary>
        private List<long> GetFieldIDsFromFormat(string format, string prefix, string suffix)
        {
            Log.GetLog().Debug("Entering GetFieldIDsFromFormat, format: " + format + ", prefix: " + prefix + ", suffix: " + suffix);
            List<long> res = new List<long>();
            // StringSplitOptions.None keeps empty pieces, so adjacent prefixes still produce a
            // piece each; an empty piece fails to parse and is skipped.
            List<string> splitFormat = format.Split(new string[] { prefix }, StringSplitOptions.None).ToList();
            if (splitFormat.Count() > 1)
            {
                Log.GetLog().Debug("format " + format + " has " + prefix + " values");
                for (int i = 1; i < splitFormat.Count(); i++)
                {
                    List<string> splitField = splitFormat[i].Split(new string[] { "]" }, StringSplitOptions.None).ToList();
                    if (splitField.Count() > 0)
                    {
                        string fieldIDstr = splitField[0];
                        Log.GetLog().Debug("found " + prefix + fieldIDstr + " in format " + format);
                        long fieldID = 0;
                        if (long.TryParse(fieldIDstr, out fieldID))
                        {
                            res.Add(fieldID);
                        }
                    }
                }
            }
            Log.GetLog().Debug("Exiting GetFieldIDsFromFormat, res: " + string.Join(",", res));
            return res;
        }

        /// <summary>
        /// Remaps a single condition or a whole condition group and returns the same object,
        /// changed in place rather than copied. For a single condition, the field, the template ID
        /// and the values are handled in that order. Conditions of any other type are returned
        /// untouched.
        /// </summary>
        private ConditionBase SetConditionValues(ConditionBase condition, Dictionary<long, long> templatesDic, Dictionary<long, long> fieldsDic, Dictionary<long, long> lookupValuesDic)
        {
            Log.GetLog().Debug("Entering SetConditionValues");
            if (condition is SelraNia.Shared.Web.Common.Entities.Condition)
            {
                SelraNia.Shared.Web.Common.Entities.Condition currentCondition = condition as SelraNia.Shared.Web.Common.Entities.Condition;
                Log.GetLog().Debug("Condition is a Condition object");
                Log.GetLog().Debug("Converting condition field: " + currentCondition.Field);
                // Stays -1 unless the field is numeric and found in fieldsDic, and the value
                // mapping below depends on it, so lookup values are remapped only for fields that
                // were themselves remapped.
                long field = -1;
                if (!string.IsNullOrEmpty(currentCondition.Field))
                {
                    long oldField = 0;
                    if (long.TryParse(currentCondition.Field, out oldField))
                    {
                        if (fieldsDic.ContainsKey(oldField))
                        {
                            field = fieldsDic[oldField];
                            Log.GetLog().Debug("The field: " + oldField + " exists in fieldsDic (new value: " + field + ")");
                            currentCondition.Field = field.ToString();
                        }
                        else
                        {
                            Log.GetLog().Debug("The field: " + oldField + " doesn't exist in fieldsDic, keeping original value");
                        }
                    }
                    else
                    {
                        Log.GetLog().Debug("The field: " + currentCondition.Field + " is not numeric, keeping original value");
                        // These two non-numeric fields hold template IDs in their values, so each
                        // numeric value is mapped through templatesDic. Empty, non-numeric or
                        // unmapped values stay in their place, so the list keeps its length and
                        // order.
                        if (currentCondition.Field == "TemplateName" || currentCondition.Field == "SubItem_TemplateName")
                        {
                            Log.GetLog().DebugFormat("Need to replace values for field: TemplateName");
                            List<string> newValues = new List<string>();
                            foreach (string value in currentCondition.Values)
                            {
                                if (!string.IsNullOrEmpty(value))
                                {
                                    long valueLong = 0;
                                    if (long.TryParse(value, out valueLong))
                                    {
                                        if (templatesDic.ContainsKey(valueLong))
                                        {
                                            Log.GetLog().DebugFormat("The value: {0} exists in templatesDic (new value: {1})", valueLong, templatesDic[valueLong]);
                                            newValues.Add(templatesDic[valueLong].ToString());
                                        }
                                        else
                                        {
                                            Log.GetLog().DebugFormat("The value: {0} doesn't exist in templatesDic, keeping original value", valueLong);
                                            newValues.Add(value);
                                        }
                                    }
                                    else
                                    {
                                        Log.GetLog().DebugFormat("value is not numeric, keeping original value", value);
                                        newValues.Add(value);
                                    }
                                }
                                else
                                {
                                    Log.GetLog().Debug("value is empty, keeping original value");
                                    newValues.Add(value);
                                }
                            }
                            currentCondition.Values = newValues;
                        }
                    }
                }
                else
                {
                    Log.GetLog().Debug("The field is empty, keeping original value");
                }

                Log.GetLog().Debug("Converting condition TemplateID: " + currentCondition.TemplateID);
                // TemplateID is stored as a string and is replaced only when it parses as a long
                // and templatesDic has that key.
                if (!string.IsNullOrEmpty(currentCondition.TemplateID))
                {
                    long templateID = 0;
                    if (long.TryParse(currentCondition.TemplateID, out templateID))
                    {
                        if (templatesDic.ContainsKey(templateID))
                        {
                            Log.GetLog().Debug("The template: " + templateID + " exists in templatesDic (new value: " + templatesDic[templateID] + ")");
                            currentCondition.TemplateID = templatesDic[templateID].ToString();
                        }
                        else
                        {
                            Log.GetLog().Debug("The template: " + templateID + " doesn't exist in templatesDic, keeping original value");
                        }
                    }
                    else
                    {
                        Log.GetLog().Debug("The template: " + currentCondition.TemplateID + " is not numeric, keeping original value");
                    }
                }
                else
                {
                    Log.GetLog().Debug("TemplateID is empty, keeping original value");
                }

                Log.GetLog().Debug("Converting condition Values");
                // For example, Field "15" with fieldsDic {15: 40}, Type "Lookup" and Values ["3",
                // "x"] with lookupValuesDic {3: 8} end as Field "40" and Values ["8", "x"]. If 15
                // were not in fieldsDic, field would stay -1 and the values would be left as they
                // are.
                if (field > 0)
                {
                    switch (currentCondition.Type)
                    {
                        case "Lookup":
                        case "MultiLookup":
                            // A null Values list is left null, and the other values keep their
                            // position whether mapped or not.
                            if (currentCondition.Values != null)
                            {
                                List<string> newValues = new List<string>();
                                foreach (string value in currentCondition.Values)
                                {
                                    if (!string.IsNullOrEmpty(value))
                                    {
                                        long valueLong = 0;
                                        if (long.TryParse(value, out valueLong))
                                        {
                                            if (lookupValuesDic.ContainsKey(valueLong))
                                            {
                                                Log.GetLog().Debug("The value: " + valueLong + " exists in lookupValuesDic (new value: " + lookupValuesDic[valueLong] + ")");
                                                newValues.Add(lookupValuesDic[valueLong].ToString());
                                            }
                                            else
                                            {
                                                Log.GetLog().Debug("The value: " + valueLong + " doesn't exist in lookupValuesDic, keeping original value");
                                                newValues.Add(value);
                                            }
                                        }
                                        else
                                        {
                                            Log.GetLog().Debug("value " + value + " is not numeric, keeping original value");
                                            newValues.Add(value);
                                        }
                                    }
                                    else
                                    {
                                        Log.GetLog().Debug("value is empty, keeping original value");
                                        newValues.Add(value);
                                    }
                                }
                                currentCondition.Values = newValues;
                            }
                            else
                            {
                                Log.GetLog().Debug("No need to replace values for field: " + field + ", type: " + currentCondition.Type);
                            }
                            break;
                        default:
                            Log.GetLog().Debug("No need to replace values for field: " + field + ", type: " + currentCondition.Type);
                            break;
                    }
                }
                else
                {
                    Log.GetLog().Debug("No need to replace values for field: " + field + ", type: " + currentCondition.Type);
                }
                condition = currentCondition;
            }
            else if (condition is QueryGroupItem)
            {
                Log.GetLog().Debug("Condition is a QueryGroupItem object");
                QueryGroupItem currentGroup = condition as QueryGroupItem;
                List<ConditionBase> conditions = new List<ConditionBase>();
                // Each child, whether a condition or a nested group, is remapped by recursion, and
                // the group's list is replaced by the rebuilt one in the same order.
                foreach (ConditionBase cb in currentGroup.CriteriaConditions)
                {
                    conditions.Add(SetConditionValues(cb, templatesDic, fieldsDic, lookupValuesDic));
                }
                currentGroup.CriteriaConditions = conditions;
                condition = currentGroup;
            }
            Log.GetLog().Debug("Exiting SetConditionValues");
            return condition;
        }

        /// <summary>
        /// Replaces each positive FieldID that fieldsDic maps, changing the items in place, and
        /// returns the same list. IDs of zero or below count as non-custom columns and are left
        /// alone, as are positive IDs with no mapping.
        /// </summary>
        private List<ColumnItem> ConvertColumns(List<ColumnItem> columns, Dictionary<long, long> fieldsDic)
        {
            Log.GetLog().Debug("Entering ConvertColumns");
            foreach (ColumnItem column in columns)
            {
                if (column.FieldID > 0)
                {
                    if (fieldsDic.ContainsKey(column.FieldID))
                    {
                        Log.GetLog().Debug("Column FieldID " + column.FieldID + " exists in fieldsDic (new value: " + fieldsDic[column.FieldID] + ", changing before insert");
                        column.FieldID = fieldsDic[column.FieldID];
                    }
                    else
                    {
                        Log.GetLog().Debug("Column FieldID " + column.FieldID + " doesn't exist in fieldsDic, keeping original value");
                    }
                }
                else
                {
                    Log.GetLog().Debug("The column: " + column.Name + " is not a custom field, keeping value");
                }
            }
            Log.GetLog().Debug("Exiting ConvertColumns");
            return columns;
        }

        /// <summary>
        /// Returns the mapped ID, or the input when there is no entry: with dic {10: 55}, 10 gives
        /// 55 and 11 gives 11. idName and dicName only shape the debug message.
        /// </summary>
        private long GetNewID(long id, Dictionary<long, long> dic, string idName, string dicName)
        {
            if (dic.ContainsKey(id))
            {
                Log.GetLog().DebugFormat("The {0}: {1} exists in {2} (new value: {3})", idName, id, dicName, dic[id]);
                id = dic[id];
            }
            return id;
        }
        /// <summary>
        /// Like the wrappers after it, this only fixes the log names for one kind of ID and adds no
        /// other behavior.
        /// </summary>
        private long GetNewViewID(long viewID, Dictionary<long, long> viewsDic)
        {
            return GetNewID(viewID, viewsDic, "view", "viewsDic");
        }
        private long GetNewStatisticID(long statisticID, Dictionary<long, long> statisticsDic)
        {
            return GetNewID(statisticID, statisticsDic, "statistic", "statisticsDic");
        }
        private long GetNewTemplateID(long templateID, Dictionary<long, long> templatesDic)
        {
            return GetNewID(templateID, templatesDic, "template", "templatesDic");
        }
        private long GetNewFieldID(long fieldID, Dictionary<long, long> fieldsDic)
        {
            return GetNewID(fieldID, fieldsDic, "field", "fieldsDic");
        }
        private long GetNewLookupValueID(long lookupValueID, Dictionary<long, long> lookupValuesDic)
        {
            return GetNewID(lookupValueID, lookupValuesDic, "lookup value", "lookupValuesDic");
        }
        #endregion
    }
}
