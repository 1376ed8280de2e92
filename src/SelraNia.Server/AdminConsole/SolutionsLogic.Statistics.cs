/*
 * Imports the statistic (chart) definitions stored in Statistics.json under an extracted folder,
 * inserts each one as a new database row for the importing principal, and returns a map from each
 * statistic's ID in the file to the ID the database assigned it. Before each insert, every
 * embedded reference to a view, field or lookup value is translated through the old-to-new ID
 * dictionaries the caller passes in. IDs that are not in a dictionary, or are not numeric, are
 * left as they are. Each statistic is handled independently, in file order, and is followed at
 * once by its access-right row.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Reflection;
using SelraNia.Common.Logging;
using SelraNia.Shared.Web;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.JobScheduler;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Resources;
using NPoco;
using File = System.IO.File;

namespace SelraNia.Server.AdminConsole
{
    public partial class SolutionsLogic : BaseModal
    {
		#region TopSql

        /// <summary>
        /// Takes the three translation maps (old view ID to new view ID, old field ID to new field
        /// ID, old lookup value ID to new lookup value ID) and reads the statistics file from
        /// tempFolder. It remaps the plain columns directly. For the JSON-valued columns it parses
        /// the JSON, remaps the IDs, and writes the JSON back. It then inserts the statistic and an
        /// access-right row for principal. The returned dictionary maps old StatisticID to new
        /// StatisticID, so later import steps can repoint anything that referenced a statistic.
        /// With ignoreInactive set, statistics not marked active are skipped and get no entry in
        /// the result.
        /// </summary>
        private Dictionary<long, long> AddStatistics(Database db, PrincipalItem principal, string tempFolder, Dictionary<long, long> viewIDsDic, Dictionary<long, long> fieldsDic, Dictionary<long, long> lookupValuesDic, bool ignoreInactive = false)
        {
            Log.GetLog().Debug("Entering AddStatistics");
            Log.GetLog().Debug("Getting statistics from file: " + tempFolder + "\\Statistics.json");
            // The path is built by plain concatenation with a backslash separator, so tempFolder
            // must not end in a separator. If the file is missing, File.ReadAllText throws and the
            // exception is not caught here.
            string txtstatistics = File.ReadAllText(tempFolder + "\\Statistics.json");
            Log.GetLog().Debug("statistics json: " + txtstatistics);
            Log.GetLog().Debug("Parsing statistics");
            // The JSON is expected to be an array of ABStatistic objects. Each object's
            // StatisticID is the ID it had in the source system, and it becomes the key of the
            // returned map.
            List<ABStatistic> statistics = JSONHelper.ToObject<List<ABStatistic>>(txtstatistics);

            if (ignoreInactive)
            {
                Log.GetLog().DebugFormat("ignoreInactive is set to true, filtering statistics. Count before filter: {0}", statistics.Count);
                // Because == binds tighter than ??, this evaluates as x.Active ?? false. Only
                // statistics whose Active is true are kept; a null Active counts as inactive.
                statistics = statistics.Where(x => x.Active ?? false == true).ToList();
                Log.GetLog().DebugFormat("Count after filter: {0}", statistics.Count);
            }

            // This map is filled only after each successful insert. If the loop throws part way,
            // nothing is returned, and the rows inserted up to that point stay in the database as
            // far as this method is concerned.
            Dictionary<long, long> statisticsDic = new Dictionary<long, long>();
            foreach (ABStatistic statistic in statistics)
            {
                // The creator and creation time in the file are always overwritten, so imported
                // statistics appear as created by the importing principal at import time.
                statistic.CreatedBy = principal.PrincipalID;
                statistic.CreatedOn = DateTime.Now;

                // A ViewID that has no entry in viewIDsDic is inserted unchanged. For example,
                // ViewID 12 with viewIDsDic {12:340} is stored as 340, while ViewID 13 with no
                // entry stays 13.
                if (viewIDsDic.ContainsKey(statistic.ViewID))
                {
                    Log.GetLog().Debug("ViewID " + statistic.ViewID + " in statistic " + statistic.StatisticID + " exists in viewIDsDic (new value: " + viewIDsDic[statistic.ViewID] + ", changing before insert");
                    statistic.ViewID = viewIDsDic[statistic.ViewID];
                }
                else
                {
                    Log.GetLog().Debug("ViewID " + statistic.ViewID + " in statistic " + statistic.StatisticID + " doesn't exist in viewIDsDic, keeping original value");
                }

                // The same id variable is reused for the X and Y axis parses. Each parse
                // overwrites it, so no value carries over between the two.
                long id;
                // Axis fields are strings. A numeric value is treated as a custom field ID and
                // remapped through fieldsDic, for example "57" with fieldsDic {57:912} becomes
                // "912". A non-numeric value is treated as a built-in column name and is not
                // touched.
                if (!string.IsNullOrEmpty(statistic.AxisXField))
                {
                    if (long.TryParse(statistic.AxisXField, out id))
                    {
                        if (fieldsDic.ContainsKey(id))
                        {
                            Log.GetLog().Debug("AxisXField " + id + " in statistic " + statistic.StatisticID + " exists in fieldsDic (new value: " + fieldsDic[id] + ", changing before insert");
                            statistic.AxisXField = fieldsDic[id].ToString();
                        }
                        else
                        {
                            Log.GetLog().Debug("AxisXField " + id + " in statistic" + statistic.StatisticID + " doesn't exist in fieldsDic, keeping original value");
                        }
                    }
                    else
                    {
                        Log.GetLog().Debug("The AxisXField field: " + statistic.AxisXField + " in statistic " + statistic.StatisticID + " is not a custom field, keeping value");
                    }
                }
                else
                {
                    Log.GetLog().Debug("The AxisXField in statistic " + statistic.StatisticID + " is empty");
                }

                // Follows exactly the same rules as AxisXField: it is skipped when empty, remapped
                // when it is numeric and found in fieldsDic, and otherwise kept.
                if (!string.IsNullOrEmpty(statistic.AxisYField))
                {
                    if (long.TryParse(statistic.AxisYField, out id))
                    {
                        if (fieldsDic.ContainsKey(id))
                        {
                            Log.GetLog().Debug("AxisYField " + id + " in statistic " + statistic.StatisticID + " exists in fieldsDic (new value: " + fieldsDic[id] + ", changing before insert");
                            statistic.AxisYField = fieldsDic[id].ToString();
                        }
                        else
                        {
                            Log.GetLog().Debug("AxisYField " + id + " in statistic" + statistic.StatisticID + " doesn't exist in fieldsDic, keeping original value");
                        }
                    }
                    else
                    {
                        Log.GetLog().Debug("The AxisYField field: " + statistic.AxisYField + " in statistic " + statistic.StatisticID + " is not a custom field, keeping value");
                    }
                }
                else
                {
                    Log.GetLog().Debug("The AxisYField in statistic " + statistic.StatisticID + " is empty");
                }

                // SeriesField can take three forms. It can be the view-compare prefix followed by
                // a comma-separated list of view IDs. It can be a single numeric field ID. Or it
                // can be any other text, which is kept unchanged.
                if (!string.IsNullOrEmpty(statistic.SeriesField))
                {
                    long fieldID;
                    if (statistic.SeriesField.StartsWith(TopSqlConstants.SERIES_FIELD_VIEW_PREFIX))
                    {
                        // The rebuilt value starts with the prefix, and the separator stays empty
                        // until the first entry has been appended, so the result never gets a
                        // leading comma.
                        string newSeriesValue = TopSqlConstants.SERIES_FIELD_VIEW_PREFIX;
                        string separator = string.Empty;

                        Log.GetLog().Debug("SeriesField " + statistic.SeriesField + " in statistic " + statistic.StatisticID + " are views to compare, parsing view IDs");
                        string viewIDString = statistic.SeriesField.Substring(TopSqlConstants.SERIES_FIELD_VIEW_PREFIX.Length);
                        Log.GetLog().Debug("The view ids in the series field in statistic " + statistic.StatisticID + " are: " + viewIDString);
                        // RemoveEmptyEntries drops empty items. For example, with viewIDsDic
                        // {5:105}, the suffix "5,,7" yields ["5","7"] and becomes prefix +
                        // "105,7", so doubled or trailing commas do not survive the rewrite.
                        List<string> viewIDList = viewIDString.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        foreach (string viewIDStr in viewIDList)
                        {
                            fieldID = 0;
                            // An entry that parses but is not in the map is written back as the
                            // parsed number rather than the original text. For example, " 7" or
                            // "007" comes out as "7", since long.TryParse accepts surrounding
                            // whitespace and leading zeros.
                            if (long.TryParse(viewIDStr, out fieldID))
                            {
                                if (viewIDsDic.ContainsKey(fieldID))
                                {
                                    Log.GetLog().Debug("viewID " + fieldID + " in the series field of statistic " + statistic.StatisticID + " exists in viewIDsDic (new value: " + viewIDsDic[fieldID] + ", changing before insert");
                                    newSeriesValue += separator + viewIDsDic[fieldID];
                                }
                                else
                                {
                                    Log.GetLog().Debug("viewID " + fieldID + " in the series field of statistic " + statistic.StatisticID + " doesn't exist in viewIDsDic, keeping original value");
                                    newSeriesValue += separator + fieldID;
                                }
                            }
                            else
                            {
                                Log.GetLog().Debug("viewID: " + viewIDStr + " in the series field of statistic " + statistic.StatisticID + " is not a number, keeping value");
                                // A non-numeric entry is appended exactly as it appeared, so
                                // unrecognised items keep their position in the list.
                                newSeriesValue += separator + viewIDStr;
                            }
                            // The separator is set after each entry, whether or not that entry was
                            // remapped, so every later entry is preceded by a single comma.
                            separator = ",";
                        }
                        statistic.SeriesField = newSeriesValue;
                    }
                    else if (long.TryParse(statistic.SeriesField, out fieldID))
                    {
                        if (fieldsDic.ContainsKey(fieldID))
                        {
                            Log.GetLog().Debug("SeriesField " + fieldID + " in statistic " + statistic.StatisticID + " exists in fieldsDic (new value: " + fieldsDic[fieldID] + ", changing before insert");
                            statistic.SeriesField = fieldsDic[fieldID].ToString();
                        }
                        else
                        {
                            Log.GetLog().Debug("SeriesField " + fieldID + " in statistic " + statistic.StatisticID + " doesn't exist in fieldsDic, keeping original value");
                        }
                    }
                    else
                    {
                        Log.GetLog().Debug("The SeriesField field: " + statistic.SeriesField + " in statistic " + statistic.StatisticID + " is not a custom field, keeping value");
                    }
                }
                else
                {
                    Log.GetLog().Debug("The SeriesField in statistic " + statistic.StatisticID + " is empty");
                }


                // A literal "null" string is excluded along with empty values, since parsing it
                // would give no list to remap.
                if (!string.IsNullOrEmpty(statistic.Colors) && statistic.Colors != "null")
                {
                    try
                    {
                        // Colors is a JSON array of objects, read dynamically. Only each element's
                        // "ID" is treated as a lookup value ID, and all other keys pass through to
                        // the re-serialized JSON unchanged.
                        List<dynamic> colors = JSONHelper.ToObject<List<dynamic>>(statistic.Colors);

                        if (colors != null)
                        {
                            foreach (dynamic color in colors)
                            {
                                long lookupID;
                                // The ID is converted to text before parsing, so both numeric and
                                // quoted IDs are accepted. A remapped ID is always stored back as
                                // a string.
                                if (long.TryParse(color["ID"].ToString(), out lookupID))
                                {
                                    if (lookupValuesDic.ContainsKey(lookupID))
                                    {
                                        Log.GetLog().Debug("Color lookup id " + lookupID + " in statistic " + statistic.StatisticID + " exists in lookupValuesDic (new value: " + lookupValuesDic[lookupID] + ", changing before insert");
                                        color["ID"] = lookupValuesDic[lookupID].ToString();
                                    }
                                    else
                                    {
                                        Log.GetLog().Debug("Color lookup id " + lookupID + " in statistic" + statistic.StatisticID + " doesn't exist in lookupValuesDic, keeping original value");
                                    }
                                }
                                else
                                {
                                    Log.GetLog().Debug("The Color lookup id: " + color["ID"] + " in statistic " + statistic.StatisticID + " is not a valid lookup id, keeping value");
                                }
                            }
                            // The column is rewritten only after every element has been processed.
                            // If any element throws, for example because it has no "ID", the catch
                            // below leaves the original Colors text untouched, with no partial
                            // remapping.
                            statistic.Colors = JSONHelper.ToJSONReadOnly(colors, true);
                        }
                        else
                        {
                            Log.GetLog().Debug("The Colors in statistic " + statistic.StatisticID + " are empty");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.GetLog().Debug("Error parsing colors in statistic " + statistic.StatisticID, e);
                    }
                }
                else
                {
                    Log.GetLog().Debug("The Colors in statistic " + statistic.StatisticID + " are empty");
                }

                // Sort holds a JSON SortItem, and only its SortField is subject to remapping.
                if (!string.IsNullOrEmpty(statistic.Sort))
                {
                    try
                    {
                        SortItem sort = JSONHelper.ToObject<SortItem>(statistic.Sort);

                        if (sort != null)
                        {
                            if (!string.IsNullOrEmpty(sort.SortField))
                            {
                                long id2;
                                if (long.TryParse(sort.SortField, out id2))
                                {
                                    if (fieldsDic.ContainsKey(id2))
                                    {
                                        Log.GetLog().Debug("sort field id " + id2 + " in statistic " + statistic.StatisticID + " exists in fieldsDic (new value: " + fieldsDic[id2] + ", changing before insert");
                                        sort.SortField = fieldsDic[id2].ToString();
                                        // Sort is re-serialized only when its field was actually
                                        // remapped. Otherwise the original JSON text is kept byte
                                        // for byte.
                                        statistic.Sort = JSONHelper.ToJSON(sort);
                                    }
                                    else
                                    {
                                        Log.GetLog().Debug("sort field id " + id2 + " in statistic" + statistic.StatisticID + " doesn't exist in fieldsDic, keeping original value");
                                    }
                                }
                                else
                                {
                                    Log.GetLog().Debug("The sort field id: " + sort.SortField + " in statistic " + statistic.StatisticID + " is not a custom field, keeping value");
                                }
                            }
                            else
                            {
                                Log.GetLog().Debug("The sort field in statistic " + statistic.StatisticID + " is empty");
                            }
                        }
                        else
                        {
                            Log.GetLog().Debug("The sort in statistic " + statistic.StatisticID + " is empty");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.GetLog().Debug("Error parsing Sort in statistic " + statistic.StatisticID, e);
                    }
                }
                else
                {
                    Log.GetLog().Debug("The Sort in statistic " + statistic.StatisticID + " is empty");
                }

                // Properties is a JSON object whose values are themselves strings, several of
                // which hold nested JSON. Each nested value is parsed, remapped and re-serialized
                // separately before the outer object is rebuilt.
                if (!string.IsNullOrEmpty(statistic.Properties))
                {
                    try
                    {
                        Dictionary<string, string> properties = JSONHelper.ToObject<Dictionary<string, string>>(statistic.Properties);

                        if (properties != null)
                        {
                            // The HeatMap entry is a JSON string inside a JSON string, so it needs
                            // a second parse. If the key is absent, the heat map steps are
                            // skipped, but the other property keys are still processed.
                            HeatMap heatMap = properties.ContainsKey("HeatMap") ? JSONHelper.ToObject<HeatMap>(properties["HeatMap"]) : null;

                            if (heatMap != null)
                            {
                                if (!string.IsNullOrEmpty(heatMap.Field))
                                {
                                    long id2;
                                    if (long.TryParse(heatMap.Field, out id2))
                                    {
                                        if (fieldsDic.ContainsKey(id2))
                                        {
                                            Log.GetLog().Debug("heat map field id " + id2 + " in statistic " + statistic.StatisticID + " exists in fieldsDic (new value: " + fieldsDic[id2] + ", changing before insert");
                                            // The heat map field is remapped first, so that the
                                            // field lookup below uses the new ID.
                                            heatMap.Field = fieldsDic[id2].ToString();
                                            Log.GetLog().Debug("Getting field " + id2);
                                            // GetField reads the field by its new ID through this
                                            // db. The lookup-threshold conversion therefore only
                                            // happens if the new field can already be read here.
                                            // If GetField returns null, the thresholds are left
                                            // untranslated and the import continues.
                                            Field field = TemplateModal.Modal.GetField(fieldsDic[id2], db);

                                            if (field != null)
                                            {
                                                // Thresholds are only translated for Lookup and
                                                // LookupText fields, where they hold lookup value
                                                // IDs. For other data types they are plain values
                                                // and must not be remapped.
                                                if (field.DataType == (int)SingleValueDataTypes.Lookup || field.DataType == (int)SingleValueDataTypes.LookupText)
                                                {
                                                    Log.GetLog().Debug("Field " + id2 + " is a lookup field, converting values in heat map");
                                                    Log.GetLog().Debug("Converting YellowValueFrom " + heatMap.YellowValueFrom);
                                                    if (!string.IsNullOrEmpty(heatMap.YellowValueFrom))
                                                    {
                                                        long lookupID;
                                                        // For example, a YellowValueFrom of "88" with
                                                        // lookupValuesDic {88:1203} becomes "1203", while
                                                        // non-numeric or unmapped thresholds are kept as
                                                        // they are.
                                                        if (long.TryParse(heatMap.YellowValueFrom, out lookupID))
                                                        {
                                                            if (lookupValuesDic.ContainsKey(lookupID))
                                                            {
                                                                Log.GetLog().Debug("HeatMap YellowValueFrom " + lookupID + " in statistic " + statistic.StatisticID + " exists in lookupValuesDic (new value: " + lookupValuesDic[lookupID] + ", changing before insert");
                                                                heatMap.YellowValueFrom = lookupValuesDic[lookupID].ToString();
                                                            }
                                                            else
                                                            {
                                                                Log.GetLog().Debug("YellowValueFrom " + lookupID + " in statistic" + statistic.StatisticID + " doesn't exist in lookupValuesDic, keeping original value");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            Log.GetLog().Debug("YellowValueFrom is not numeric, keeping original value");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Log.GetLog().Debug("YellowValueFrom is empty");
                                                    }
                                                    Log.GetLog().Debug("Converting RedValueFrom " + heatMap.RedValueFrom);
                                                    // RedValueFrom follows the same rules as
                                                    // YellowValueFrom, independently of it. One
                                                    // threshold can be remapped while the other is kept.
                                                    if (!string.IsNullOrEmpty(heatMap.RedValueFrom))
                                                    {
                                                        long lookupID;
                                                        if (long.TryParse(heatMap.RedValueFrom, out lookupID))
                                                        {
                                                            if (lookupValuesDic.ContainsKey(lookupID))
                                                            {
                                                                Log.GetLog().Debug("HeatMap RedValueFrom " + lookupID + " in statistic " + statistic.StatisticID + " exists in lookupValuesDic (new value: " + lookupValuesDic[lookupID] + ", changing before insert");
                                                                heatMap.RedValueFrom = lookupValuesDic[lookupID].ToString();
                                                            }
                                                            else
                                                            {
                                                                Log.GetLog().Debug("RedValueFrom " + lookupID + " in statistic" + statistic.StatisticID + " doesn't exist in lookupValuesDic, keeping original value");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            Log.GetLog().Debug("RedValueFrom is not numeric, keeping original value");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Log.GetLog().Debug("RedValueFrom is empty");
                                                    }
                                                }
                                                else
                                                {
                                                    Log.GetLog().Debug("Field " + id2 + " is not a lookup field, no need to convert values in heat map");
                                                }
                                            }
                                            else
                                            {
                                                Log.GetLog().Debug("Failed getting field " + id2);
                                            }
                                        }
                                        else
                                        {
                                            Log.GetLog().Debug("heat map field id " + id2 + " in statistic" + statistic.StatisticID + " doesn't exist in fieldsDic, keeping original value");
                                        }
                                    }
                                    else
                                    {
                                        Log.GetLog().Debug("The heat map field id: " + heatMap.Field + " in statistic " + statistic.StatisticID + " is not a custom field, keeping value");
                                    }
                                }
                                else
                                {
                                    Log.GetLog().Debug("The Heat map field in statistic " + statistic.StatisticID + " is empty");
                                }

                                // CalculationField is numeric, not text. Zero or negative values
                                // are never looked up, and a mapped new ID is cast to int to fit
                                // the property.
                                if (heatMap.CalculationField > 0 && fieldsDic.ContainsKey(heatMap.CalculationField))
                                {
                                    Log.GetLog().DebugFormat("heat map CalculationField {0} in statistic {1} exist in fieldsDic (new value: {2}), changing before insert", heatMap.CalculationField, statistic.StatisticID, fieldsDic[heatMap.CalculationField]);
                                    heatMap.CalculationField = (int)fieldsDic[heatMap.CalculationField];
                                }
                                else
                                {
                                    Log.GetLog().DebugFormat("heat map CalculationField {0} in statistic {1} doesn't exist in fieldsDic, keeping original value", heatMap.CalculationField, statistic.StatisticID);
                                }

                                // The heat map is written back whenever it parsed to an object,
                                // even when nothing in it changed, so its JSON text may be
                                // normalised by re-serialization.
                                properties["HeatMap"] = JSONHelper.ToJSON(heatMap);
                            }
                            else
                            {
                                Log.GetLog().Debug("The Heat map in statistic " + statistic.StatisticID + " is empty");
                            }

                            // SubItemSeries is a nested JSON array of series objects, each with
                            // its own X and Y axis fields that follow the same numeric field-ID
                            // rule as the main axes.
                            string subItemSeriesJSON = properties.ContainsKey("SubItemSeries") ? properties["SubItemSeries"] : null;
                            if (subItemSeriesJSON != null)
                            {
                                List<dynamic> subItemSeries = JSONHelper.ToObject<List<dynamic>>(subItemSeriesJSON);
                                if (subItemSeries != null && subItemSeries.Count > 0)
                                {
                                    for (int i = 0; i < subItemSeries.Count; i++)
                                    {
                                        long seriesFieldId;
                                        // The parse goes through dynamic dispatch on the element's
                                        // value. A mapped ID is assigned as the long value itself,
                                        // not its string form, and no logging is done for this
                                        // block.
                                        if (long.TryParse(subItemSeries[i]["AxisXField"], out seriesFieldId) && fieldsDic.ContainsKey(seriesFieldId))
                                        {
                                            subItemSeries[i]["AxisXField"] = fieldsDic[seriesFieldId];
                                        }
                                        if (long.TryParse(subItemSeries[i]["AxisYField"], out seriesFieldId) && fieldsDic.ContainsKey(seriesFieldId))
                                        {
                                            subItemSeries[i]["AxisYField"] = fieldsDic[seriesFieldId];
                                        }
                                    }
                                    // SubItemSeries is re-serialized only when the list is
                                    // non-empty. An empty or null array is left as its original
                                    // text.
                                    properties["SubItemSeries"] = JSONHelper.ToJSON(subItemSeries);
                                }
                            }

                            // AxisY2Field is a plain string property holding one field ID. It is
                            // remapped only when it is numeric and found in fieldsDic, otherwise
                            // kept.
                            string axisY2Field = properties.ContainsKey("AxisY2Field") ? properties["AxisY2Field"] : null;
                            if (!string.IsNullOrEmpty(axisY2Field))
                            {
                                long axisY2Id;
                                if (long.TryParse(axisY2Field, out axisY2Id) && fieldsDic.ContainsKey(axisY2Id))
                                {
                                    properties["AxisY2Field"] = fieldsDic[axisY2Id].ToString();
                                }
                                else
                                {
                                    Log.GetLog().Debug("The AxisY2Field in statistic " + statistic.StatisticID + " doesn't exist in fieldsDic, keeping original value");
                                }
                            }

                            // LeadField follows the same rule as AxisY2Field: it is remapped when
                            // numeric and mapped, and otherwise kept.
                            string leadField = properties.ContainsKey("LeadField") ? properties["LeadField"] : null;
                            if (!string.IsNullOrEmpty(leadField))
                            {
                                long leadFieldid;
                                if (long.TryParse(leadField, out leadFieldid) && fieldsDic.ContainsKey(leadFieldid))
                                {
                                    properties["LeadField"] = fieldsDic[leadFieldid].ToString();
                                }
                                else
                                {
                                    Log.GetLog().Debug("The LeadField in statistic " + statistic.StatisticID + " doesn't exist in fieldsDic, keeping original value");
                                }
                            }

                            // The outer Properties JSON is rebuilt only once every nested key has
                            // been processed. This is the only point where the statistic's
                            // Properties column changes.
                            statistic.Properties = JSONHelper.ToJSON(properties);
                        }
                    }
                    catch (Exception e)
                    {
                        // The catch covers the whole Properties block, including SubItemSeries,
                        // AxisY2Field and LeadField, not just the heat map. Any exception leaves
                        // Properties exactly as read from the file, discarding remappings already
                        // made in memory.
                        Log.GetLog().Debug("Error parsing Heat map in statistic " + statistic.StatisticID, e);
                    }
                }
                else
                {
                    Log.GetLog().Debug("The Heat map in statistic " + statistic.StatisticID + " is empty");
                }

                Log.GetLog().Debug("Inserting statistic: " + statistic.StatisticID + " to DB");
                // The file's ID is read before the insert, because the insert may write the new
                // key back into the statistic object.
                long oldStatisticID = statistic.StatisticID;
                // The returned key is unboxed as decimal and then converted to long. Unboxing
                // requires the exact boxed type, so a key returned as any other type would throw
                // InvalidCastException.
                long newStatisticID = (long)(decimal)db.Insert(statistic);
                Log.GetLog().Debug("statistic " + oldStatisticID + " was added to DB, new StatisticID: " + newStatisticID);
                // Dictionary.Add throws on a duplicate key. If the file holds two statistics with
                // the same StatisticID, the second one's row is already inserted when the
                // exception stops the loop.
                statisticsDic.Add(oldStatisticID, newStatisticID);
                // Every imported statistic gets exactly one right row, for the importing principal
                // only, with access right 1.
                ABStatisticRight statisticRight = new ABStatisticRight()
                {
                    StatisticID = newStatisticID,
                    PrincipalID = principal.PrincipalID,
                    AccessRight = 1
                };
                Log.GetLog().Debug("Adding statistic right for statisticID: " + statisticRight.StatisticID + " and principalID: " + statisticRight.PrincipalID);
                // The right row is inserted right after its statistic. A failure here leaves that
                // statistic inserted without its right, and the failure is not caught here.
                db.Insert(statisticRight);
            }

            Log.GetLog().Debug("Exiting AddStatistics, statisticsDic: [" + string.Join(",", statisticsDic.Keys.Select(k => "{" + k + ":" + statisticsDic[k] + "}")) + "]");

            // The result holds one entry per inserted statistic, keyed by the ID from the file,
            // for example {17:402, 18:403} if two statistics were imported.
            return statisticsDic;
        }


		#endregion
    }
}
