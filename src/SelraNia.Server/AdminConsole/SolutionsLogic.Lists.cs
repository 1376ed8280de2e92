/*
 * Imports a solution's lists, list values, field-to-list links, lookup values, field labels and
 * numerators from JSON files in an extracted folder into the database, and rewrites the IDs they
 * carry to the IDs the database assigns. AddLists, AddListValues and AddLookupValues insert rows
 * and return maps from the IDs in the files to the new IDs. Later steps take those maps as
 * arguments, so they depend on earlier results: AddListValues needs the list map, and
 * AddFieldLists needs the field and list maps. AddFieldLists returns the original IDs of fields
 * bound to lists, and AddFieldLabels uses that set to choose between the list-value and
 * lookup-value maps. Each method reads its file with File.ReadAllText, so a missing file throws
 * and stops the import at that step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aspose.Words;
using System.IO;
using Aspose.Cells;
using NPoco;
using System.Data;
using Syncfusion.XlsIO;
using Syncfusion.ExcelToPDFConverter;
using Syncfusion.Pdf;
using Syncfusion.ExcelToPDFConverter.Common;
using Aspose.Pdf;
using ICSharpCode.SharpZipLib.Zip;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using System.DirectoryServices;
using SelraNia.Shared.Web.Common;
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Enums;
using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Resources;
using System.Xml.XPath;

namespace SelraNia.Server.AdminConsole
{
    public partial class SolutionsLogic : BaseModal
    {

        /// <summary>
        /// Inserts field labels only for templates present in templatesDic; labels for any other
        /// template are dropped without a log entry. TemplateID and FieldID are replaced through
        /// GetNewTemplateID and GetNewFieldID. ValuesLabels holds a JSON object keyed by value ID,
        /// and each key is passed through GetNewID. A field's value IDs come from the list-values
        /// map when AddFieldLists bound the field to a list, and from the lookup-values map
        /// otherwise. For example, for key "15" on a field whose original ID 7 is in fieldListSet,
        /// the new key comes from listValuesDic.
        /// </summary>
        private void AddFieldLabels(Database db,
            string tempFolder,
            Dictionary<long, long> templatesDic,
            Dictionary<long, long> fieldsDic,
            Dictionary<long, long> lookupValuesDic,
            Dictionary<long, long> listValuesDic,
            HashSet<long> fieldListSet)
        {
            Log.GetLog().Debug("Entering AddFieldLabels");

            Log.GetLog().Debug("Getting fields labels json from file: " + tempFolder + @"\FieldsLabels.json");
            string fieldsLabelsJson = File.ReadAllText(tempFolder + @"\FieldsLabels.json");

            Log.GetLog().Debug($"fields labels json: {fieldsLabelsJson}");

            Log.GetLog().Debug($"Parsing fields labels");
            List<ABFieldsLabel> fieldLabels = JSONHelper.ToObject<List<ABFieldsLabel>>(fieldsLabelsJson);

            foreach (ABFieldsLabel tmpFieldsLabel in fieldLabels)
            {
                if (templatesDic.ContainsKey(tmpFieldsLabel.TemplateID))
                {
                    Log.GetLog().DebugFormat("Changing field label: TemplateID: {0}, FieldID: {1}", tmpFieldsLabel.TemplateID, tmpFieldsLabel.FieldID);
                    tmpFieldsLabel.TemplateID = GetNewTemplateID(tmpFieldsLabel.TemplateID, templatesDic);
                    // The original field ID is kept because FieldID is overwritten on the next
                    // line, and fieldListSet holds original IDs, not new ones.
                    long origFieldId = tmpFieldsLabel.FieldID;
                    tmpFieldsLabel.FieldID = GetNewFieldID(tmpFieldsLabel.FieldID, fieldsDic);

                    // Null or empty ValuesLabels skips remapping and is inserted as it stands.
                    if (!string.IsNullOrEmpty(tmpFieldsLabel.ValuesLabels))
                    {
                        // If parsing or any key lookup throws, the error is only logged. The
                        // assignment below is then never reached, so ValuesLabels keeps its
                        // original, unmapped keys and the label is still inserted.
                        try
                        {
                            Dictionary<string, string> valuesLabels = JSONHelper.ToObject<Dictionary<string, string>>(tmpFieldsLabel.ValuesLabels);

                            Dictionary<string, string> newValuesLabels = new Dictionary<string, string>();
                            foreach (string key in valuesLabels.Keys)
                            {
                                long tmpLookupID = -1;
                                Log.GetLog().DebugFormat("parsing value id {0}", key);
                                // Keys that are not numbers are logged and left out of
                                // newValuesLabels, so they disappear from the saved JSON.
                                if (long.TryParse(key, out tmpLookupID))
                                {
                                    long newLookupId = GetNewID(tmpLookupID, fieldListSet.Contains(origFieldId) ? listValuesDic : lookupValuesDic, "LookupValue", fieldListSet.Contains(origFieldId) ? "listValuesDic" : "lookupValuesDic");
                                    // If two old keys resolve to the same new ID, the later key's
                                    // label overwrites the earlier one.
                                    newValuesLabels[newLookupId.ToString()] = valuesLabels[key];
                                }
                                else
                                {
                                    Log.GetLog().DebugFormat("parsing value id {0} failed, {0} is not a number", key);
                                }
                            }

                            tmpFieldsLabel.ValuesLabels = JSONHelper.ToJSON(newValuesLabels);
                        }
                        catch (Exception ex)
                        {
                            Log.GetLog().Debug($"Error parsing values labels for field label templateID: {tmpFieldsLabel.TemplateID}, fieldID: {tmpFieldsLabel.FieldID}", ex);
                        }
                    }

                    // A new object is built from just these five properties, so any other property
                    // read from the file is not carried into the insert.
                    ABFieldsLabel insField = new ABFieldsLabel()
                    {
                        FieldID = tmpFieldsLabel.FieldID,
                        Labels = tmpFieldsLabel.Labels,
                        Name = tmpFieldsLabel.Name,
                        TemplateID = tmpFieldsLabel.TemplateID,
                        ValuesLabels = tmpFieldsLabel.ValuesLabels
                    };

                    db.Insert(insField);
                    Log.GetLog().Debug($"Field label for template: {tmpFieldsLabel.TemplateID} and field: {tmpFieldsLabel.FieldID} was added to db");
                }
            }

            Log.GetLog().Debug("Exiting AddFieldLabels");
        }

        /// <summary>
        /// Inserts numerators only when their FieldID is in fieldsDic; others are skipped. A
        /// positive LookupID is remapped through fieldsDic, the field map, and is kept unchanged
        /// when no entry exists. For example, FieldID 12 with fieldsDic {12:88} is inserted as
        /// FieldID 88.
        /// </summary>
        private void AddNumerators(Database db,
            string tempFolder,
            Dictionary<long, long> fieldsDic,
            Dictionary<long, long> lookupValuesDic)
        {
            Log.GetLog().Debug("Entering AddNumerators");

            Log.GetLog().Debug("Getting Numerators json from file: " + tempFolder + @"\Numerators.json");
            string numeratorsJson = File.ReadAllText(tempFolder + @"\Numerators.json");

            Log.GetLog().Debug($"numerators json: {numeratorsJson}");

            Log.GetLog().Debug($"Parsing numerators");
            List<ABNumerator> numerators = JSONHelper.ToObject<List<ABNumerator>>(numeratorsJson);

            foreach (ABNumerator tmpNumerator in numerators)
            {
                // The original ID is captured for the log message written after FieldID is
                // replaced.
                long origFieldId = tmpNumerator.FieldID;
                if (fieldsDic.ContainsKey(tmpNumerator.FieldID))
                {
                    Log.GetLog().Debug($"Numerator fieldID {tmpNumerator.FieldID} exists in fieldsDic (new value: {fieldsDic[tmpNumerator.FieldID]}) inserting to DB");
                    tmpNumerator.FieldID = fieldsDic[tmpNumerator.FieldID];
                    // A LookupID of zero or less is inserted unchanged.
                    if (tmpNumerator.LookupID > 0)
                    {
                        if (fieldsDic.ContainsKey(tmpNumerator.LookupID))
                        {
                            Log.GetLog().Debug($"Numerator LookupID {tmpNumerator.LookupID} exists in fieldsDic (new value: {fieldsDic[tmpNumerator.LookupID]}), changing before insert");
                            tmpNumerator.LookupID = fieldsDic[tmpNumerator.LookupID];
                        }
                        else
                        {
                            Log.GetLog().Debug($"Numerator LookupID {tmpNumerator.LookupID} doesn't exist in fieldsDic, inserting without updating it");
                        }
                    }
                    db.Insert(tmpNumerator);
                    Log.GetLog().Debug($"Numerator {origFieldId} was added to db, new value: {tmpNumerator.FieldID}");
                }
                else
                {
                    Log.GetLog().Debug($"Numerator fieldID {tmpNumerator.FieldID} doesn't exist in fieldsDic, skipping insert");
                }
            }

            Log.GetLog().Debug("Exiting AddNumerators");
        }

        /// <summary>
        /// Inserts the lookup values from the file that are neither already mapped in
        /// existingLookupValues nor attached to a field listed in existingCustomFieldsDic. It then
        /// links parents among the newly inserted values. It returns old-to-new lookup IDs for both
        /// inserted and pre-existing values.
        /// </summary>
        private Dictionary<long, long> AddLookupValues(Database db,
            string tempFolder,
            Dictionary<long, long> fieldsDic,
            Dictionary<long, long> existingCustomFieldsDic,
            Dictionary<long, long> existingLookupValues,
            bool ignoreInactive = false)
        {
            Log.GetLog().Debug("Entering AddLookupValues");

            Log.GetLog().Debug("Getting Lookup values json from file: " + tempFolder + @"\LookupValues.json");
            string lookupValuesJson = File.ReadAllText(tempFolder + @"\LookupValues.json");

            Log.GetLog().Debug($"lookup values json: {lookupValuesJson}");

            Log.GetLog().Debug($"Parsing lookup values");
            List<ABLookupValue> lookupValues = JSONHelper.ToObject<List<ABLookupValue>>(lookupValuesJson);

            if (ignoreInactive)
            {
                Log.GetLog().DebugFormat("ignoreInactive is set to true, filtering lookupValues. Count before filter: {0}", lookupValues.Count);
                // Enabled is nullable here, and a null value counts as inactive and is filtered
                // out.
                lookupValues = lookupValues.Where(x => x.Enabled.HasValue && x.Enabled == true).ToList();
                Log.GetLog().DebugFormat("Count after filter: {0}", lookupValues.Count);
            }

            Dictionary<long, long> lookupValuesIDsDic = new Dictionary<long, long>();
            foreach (ABLookupValue tmpLookupValue in lookupValues)
            {
                if (existingLookupValues.ContainsKey(tmpLookupValue.LookupID))
                {
                    Log.GetLog().Debug($"Lookup value: {tmpLookupValue.LookupID}({tmpLookupValue.LookupValue}) for field: {tmpLookupValue.FieldID} already exists in DB, skipping insert");
                }
                else if (existingCustomFieldsDic.ContainsKey(tmpLookupValue.FieldID))
                {
                    Log.GetLog().Debug($"Lookup value: {tmpLookupValue.LookupID}({tmpLookupValue.LookupValue}) for field: {tmpLookupValue.FieldID} - the field already exists in DB, skipping insert");
                }
                else
                {
                    // TStamp is reset to 0 on every value that will be inserted.
                    tmpLookupValue.TStamp = 0;
                    if (fieldsDic.ContainsKey(tmpLookupValue.FieldID))
                    {
                        Log.GetLog().Debug($"Lookup value: {tmpLookupValue.LookupID}({tmpLookupValue.LookupValue}) old fieldID: {tmpLookupValue.FieldID}, new fieldID: {fieldsDic[tmpLookupValue.FieldID]}");
                        tmpLookupValue.FieldID = fieldsDic[tmpLookupValue.FieldID];
                    }
                    else
                    {
                        // A FieldID missing from fieldsDic is inserted unchanged, so the value
                        // keeps pointing at the old field ID.
                        Log.GetLog().Debug($"Lookup value: {tmpLookupValue.LookupID}({tmpLookupValue.LookupValue}) old fieldID: {tmpLookupValue.FieldID} doesn;t exist in fieldsDic, keeping old value");
                    }

                    Log.GetLog().Debug($"Inserting Lookup value: {tmpLookupValue.LookupID} to DB");
                    long origLookupID = tmpLookupValue.LookupID;
                    // The unboxing cast through decimal expects Insert to return a boxed decimal;
                    // any other boxed type would throw InvalidCastException.
                    long newLookupID = (long)(decimal)db.Insert(tmpLookupValue);
                    Log.GetLog().Debug($"lookup {origLookupID} was added to DB, new LookupID: {newLookupID}");
                    // Dictionary.Add throws if the file contains two inserted values with the same
                    // LookupID.
                    lookupValuesIDsDic.Add(origLookupID, newLookupID);
                    // The old LookupID is restored on the in-memory object, because the second
                    // pass looks values up in the map by their old IDs.
                    tmpLookupValue.LookupID = origLookupID;
                }
            }

            // Parents are fixed only after all inserts, because a parent may appear later in the
            // file than its child and would not yet have a new ID.
            Log.GetLog().Debug("Finished adding all lookups to DB, iterating on lookups again to update ParentLookupID");

            string parentLookupSql = string.Empty;
            foreach (ABLookupValue tmpLookupValue in lookupValues)
            {
                // A link is rewritten only when both child and parent were inserted by this call.
                // Pre-existing values are merged into the map only afterwards, so a child whose
                // parent already existed keeps its old ParentLookupID. For example, with map
                // {3:101, 5:102}, child 5 with parent 3 yields "UPDATE ABLookupValues SET
                // ParentLookupID = 101 WHERE LookupID = 102".
                if (tmpLookupValue.ParentLookupID > 0)
                {
                    if (lookupValuesIDsDic.ContainsKey(tmpLookupValue.LookupID))
                    {
                        if (lookupValuesIDsDic.ContainsKey(tmpLookupValue.ParentLookupID))
                        {
                            Log.GetLog().Debug($"Updating lookup {tmpLookupValue.LookupID} (new value: {lookupValuesIDsDic[tmpLookupValue.LookupID]}), changing ParentLookupID: {tmpLookupValue.ParentLookupID} to {lookupValuesIDsDic[tmpLookupValue.ParentLookupID]}");
                            // The statements are built from long values, joined with CRLF, and
                            // sent as one batch below.
                            parentLookupSql += $"UPDATE ABLookupValues SET ParentLookupID = {lookupValuesIDsDic[tmpLookupValue.ParentLookupID]} WHERE LookupID = {lookupValuesIDsDic[tmpLookupValue.LookupID]}\r\n";
                        }
                        else
                        {
                            Log.GetLog().Debug($"The value in ParentLookupID ({tmpLookupValue.ParentLookupID}) for lookup {tmpLookupValue.LookupID} (new value: {lookupValuesIDsDic[tmpLookupValue.LookupID]}) doesn't exist in lookupValuesIDsDic. skipping update");
                        }
                    }
                    else
                    {
                        Log.GetLog().Debug($"lookup {tmpLookupValue.LookupID} doesn't exist in lookupValuesIDsDic, skipping update");
                    }
                }
            }

            // When no parent needs fixing, the database is not called.
            if (!string.IsNullOrEmpty(parentLookupSql))
            {
                Log.GetLog().Debug("Updating ABLookupValues, sql:\r\n" + parentLookupSql);
                db.Execute(parentLookupSql);
            }

            Log.GetLog().Debug($"Adding existing lookup values to lookupValuesIDDic");
            // Pre-existing mappings are added only for keys not already present, so callers such
            // as AddFieldLabels get one map covering old IDs from both sources.
            foreach (long key in existingLookupValues.Keys)
            {
                if (!lookupValuesIDsDic.ContainsKey(key))
                {
                    lookupValuesIDsDic.Add(key, existingLookupValues[key]);
                }
            }

            Log.GetLog().Debug($"Exiting AddLookupValues, lookupValuesIDsDic: [{string.Join(",", lookupValuesIDsDic.Keys.Select(k => "{" + k + ":" + lookupValuesIDsDic[k] + "}").ToList())}]");
            return lookupValuesIDsDic;
        }

        /// <summary>
        /// Inserts the list values whose ListID is in listsDic, rewriting ListID to the new list.
        /// Values for unknown lists are skipped. Unlike AddLookupValues, there is no check for
        /// values that already exist, and the returned map holds only values inserted here.
        /// </summary>
        private Dictionary<long, long> AddListValues(Database db,
            string tempFolder,
            Dictionary<long, long> listsDic,
            bool ignoreInactive = false)
        {
            Log.GetLog().Debug("Entering AddListValues");

            Log.GetLog().Debug("Getting list values json from file: " + tempFolder + @"\ListValues.json");
            string listValuesJson = File.ReadAllText(tempFolder + @"\ListValues.json");

            Log.GetLog().Debug($"list values json: {listValuesJson}");

            Log.GetLog().Debug($"Parsing list values");
            List<ABListValue> listValues = JSONHelper.ToObject<List<ABListValue>>(listValuesJson);

            if (ignoreInactive)
            {
                Log.GetLog().DebugFormat("ignoreInactive is set to true, filtering listValues. Count before filter: {0}", listValues.Count);
                // Null Enabled counts as inactive, as in AddLookupValues.
                listValues = listValues.Where(x => x.Enabled.HasValue && x.Enabled == true).ToList();
                Log.GetLog().DebugFormat("Count after filter: {0}", listValues.Count);
            }

            Dictionary<long, long> listValuesIDsDic = new Dictionary<long, long>();
            foreach (ABListValue tmpListValue in listValues)
            {
                tmpListValue.TStamp = 0;
                if (listsDic.ContainsKey(tmpListValue.ListID))
                {
                    Log.GetLog().Debug($"List value: {tmpListValue.LookupID}({tmpListValue.LookupValue}) old ListID: {tmpListValue.ListID}, new ListID: {listsDic[tmpListValue.ListID]}");
                    tmpListValue.ListID = listsDic[tmpListValue.ListID];

                    Log.GetLog().Debug($"Inserting list value: {tmpListValue.LookupID} to DB");
                    long origListValueID = tmpListValue.LookupID;
                    // The cast through decimal needs Insert to return a boxed decimal; Add below
                    // throws on a repeated LookupID in the file.
                    long newListValueID = (long)(decimal)db.Insert(tmpListValue);
                    Log.GetLog().Debug($"list value {origListValueID} was added to DB, new LookupID: {newListValueID}");
                    listValuesIDsDic.Add(origListValueID, newListValueID);
                    // The old ID is put back so the parent pass can find the value in
                    // listValuesIDsDic by its file ID.
                    tmpListValue.LookupID = origListValueID;
                }
                else
                {
                    Log.GetLog().Debug($"List value: {tmpListValue.LookupID}({tmpListValue.LookupValue}) old ListID: {tmpListValue.ListID} doesn't exist in listsDic, Skipping insert");
                }
            }

            Log.GetLog().Debug("Finished adding all list values to DB, iterating on lookups again to update ParentLookupID");

            string parentLookupSql = string.Empty;
            foreach (ABListValue tmpListValue in listValues)
            {
                // Parent links are rewritten only when both child and parent were inserted in this
                // call; other links are logged and left as read from the file.
                if (tmpListValue.ParentLookupID > 0)
                {
                    if (listValuesIDsDic.ContainsKey(tmpListValue.LookupID))
                    {
                        if (listValuesIDsDic.ContainsKey(tmpListValue.ParentLookupID))
                        {
                            Log.GetLog().Debug($"Updating list value {tmpListValue.LookupID} (new value: {listValuesIDsDic[tmpListValue.LookupID]}), changing ParentLookupID: {tmpListValue.ParentLookupID} to {listValuesIDsDic[tmpListValue.ParentLookupID]}");
                            parentLookupSql += $"UPDATE ABListValues SET ParentLookupID = {listValuesIDsDic[tmpListValue.ParentLookupID]} WHERE LookupID = {listValuesIDsDic[tmpListValue.LookupID]}\r\n";
                        }
                        else
                        {
                            Log.GetLog().Debug($"The value in ParentLookupID ({tmpListValue.ParentLookupID}) for list value {tmpListValue.LookupID} (new value: {listValuesIDsDic[tmpListValue.LookupID]}) doesn't exist in lookupValuesIDsDic. skipping update");
                        }
                    }
                    else
                    {
                        Log.GetLog().Debug($"lookup {tmpListValue.LookupID} doesn't exist in lookupValuesIDsDic, skipping update");
                    }
                }
            }

            // All UPDATE statements run as a single batch, and only if at least one was built.
            if (!string.IsNullOrEmpty(parentLookupSql))
            {
                Log.GetLog().Debug("Updating ABListValues, sql:\r\n" + parentLookupSql);
                db.Execute(parentLookupSql);
            }

            Log.GetLog().Debug($"Exiting AddListValues, listValuesIDsDic: [{string.Join(",", listValuesIDsDic.Keys.Select(k => "{" + k + ":" + listValuesIDsDic[k] + "}").ToList())}]");
            return listValuesIDsDic;
        }

        /// <summary>
        /// Inserts every list read from the file, stamped with the given principal as creator and
        /// the current local time. It returns a map from file ListID to new ListID for
        /// AddListValues and AddFieldLists.
        /// </summary>
        private Dictionary<long, long> AddLists(Database db,
            PrincipalItem principal,
            string tempFolder,
            bool ignoreInactive = false)
        {
            Log.GetLog().Debug("Entering AddLists");

            Log.GetLog().Debug("Getting Lists json from file: " + tempFolder + @"\Lists.json");
            string fieldListsJson = File.ReadAllText(tempFolder + @"\Lists.json");

            Log.GetLog().Debug($"lists json: {fieldListsJson}");

            Log.GetLog().Debug($"Parsing lists");
            List<ABList> fieldLists = JSONHelper.ToObject<List<ABList>>(fieldListsJson);

            if (ignoreInactive)
            {
                Log.GetLog().DebugFormat("ignoreInactive is set to true, filtering lists. Count before filter: {0}", fieldLists.Count);
                // Enabled is a plain bool here, so only lists marked true survive the filter.
                fieldLists = fieldLists.Where(x => x.Enabled).ToList();
                Log.GetLog().DebugFormat("Count after filter: {0}", fieldLists.Count);
            }

            Dictionary<long, long> listIDsDic = new Dictionary<long, long>();
            foreach (ABList tmpList in fieldLists)
            {
                tmpList.CreatedBy = principal.PrincipalID;
                tmpList.CreatedOn = DateTime.Now;
                // Enabled is forced to true on every inserted list, so when ignoreInactive is
                // false, disabled lists from the file arrive enabled.
                tmpList.Enabled = true;
                // The file ID is captured before Insert, since the map must be keyed by the old ID
                // while Insert returns the new one.
                long origListID = tmpList.ListID;

                Log.GetLog().Debug($"Inserting list: {tmpList.ListID} to DB");

                long newListID = (long)(decimal)db.Insert(tmpList);
                Log.GetLog().Debug($"list {origListID} was added to DB, new ListID: {newListID}");

                // A repeated ListID in the file makes Add throw after the second list has already
                // been inserted.
                listIDsDic.Add(origListID, newListID);
            }

            Log.GetLog().Debug($"Exiting AddLists, listIDsDic: [{string.Join(",", listIDsDic.Keys.Select(k => "{" + k + ":" + listIDsDic[k] + "}").ToList())}]");
            return listIDsDic;
        }

        /// <summary>
        /// Inserts a field-to-list link only when both its field and its list have entries in the
        /// maps. It returns the original field IDs of the inserted links, which AddFieldLabels uses
        /// to decide which value map applies to a field.
        /// </summary>
        private HashSet<long> AddFieldLists(Database db,
            string tempFolder,
            Dictionary<long, long> fieldsDic,
            Dictionary<long, long> listsDic)
        {
            Log.GetLog().Debug("Entering AddFieldLists");

            Log.GetLog().Debug("Getting Field lists json from file: " + tempFolder + @"\FieldLists.json");
            string fieldListsJson = File.ReadAllText(tempFolder + @"\FieldLists.json");

            Log.GetLog().Debug($"field lists json: {fieldListsJson}");

            Log.GetLog().Debug($"Parsing field lists");
            List<ABFieldList> fieldLists = JSONHelper.ToObject<List<ABFieldList>>(fieldListsJson);

            HashSet<long> fieldListIDsSet = new HashSet<long>();
            foreach (ABFieldList tmpFieldList in fieldLists)
            {
                if (fieldsDic.ContainsKey(tmpFieldList.FieldID))
                {
                    // The original field ID is what goes into the returned set, because
                    // AddFieldLabels checks the set with original IDs.
                    long origFieldId = tmpFieldList.FieldID;
                    Log.GetLog().Debug($"FieldList fieldID {tmpFieldList.FieldID} exists in fieldsDic (new value: {fieldsDic[tmpFieldList.FieldID]}) inserting to DB");
                    tmpFieldList.FieldID = fieldsDic[tmpFieldList.FieldID];
                    if (listsDic.ContainsKey(tmpFieldList.ListID))
                    {
                        Log.GetLog().Debug($"FieldList ListID {tmpFieldList.ListID} exists in listsDic (new value: {listsDic[tmpFieldList.ListID]}), changing before insert");
                        tmpFieldList.ListID = listsDic[tmpFieldList.ListID];
                        db.Insert(tmpFieldList);
                        Log.GetLog().Debug($"FieldList {{ FieldID: {tmpFieldList.FieldID}, ListID: {tmpFieldList.ListID} }} was added to db");
                        // A field linked to several lists is recorded once.
                        if (!fieldListIDsSet.Contains(origFieldId))
                        {
                            fieldListIDsSet.Add(origFieldId);
                        }
                    }
                    else
                    {
                        // A link whose field maps but whose list does not is skipped, and that
                        // field is then not in the returned set.
                        Log.GetLog().Debug($"FieldList ListID {tmpFieldList.ListID} doesn't exist in listsDic, skipping insert");
                    }
                }
                else
                {
                    Log.GetLog().Debug($"FieldList fieldID {tmpFieldList.FieldID} doesn't exist in fieldsDic, skipping insert");
                }
            }

            Log.GetLog().Debug("Exiting AddFieldLists");
            return fieldListIDsSet;
        }
    }
}
