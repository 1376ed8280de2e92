/*
 * Imports a solution package. CreateJSONsTempFolder writes the uploaded zip stream to disk and
 * extracts it into a temp folder of JSON files. The Add* and Parse* methods then read one JSON
 * file each. They insert rows or look up rows on this server, and each returns a dictionary that
 * maps the package's old IDs to the IDs on this server. Those maps feed the later steps, so the
 * order matters. AddSolutions must run before AddStages, and ParseExistingCustomFields before
 * ParseExistingLookupValues. ReplaceABRBookmark and the GetUpdate*Sql helpers use a field ID map
 * to rewrite references that still point at the package's old field IDs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Web.UI;
using SelraNia.Common;
using SelraNia.Common.Logging;
using SelraNia.Server.Calculations;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using fastJSON;
using NPoco;

namespace SelraNia.Server.AdminConsole
{
    public partial class SolutionsLogic : BaseModal
    {
        /// <summary>
        /// Rewrites every [ABR_x_y] bookmark in a formula by mapping x and y through fieldIDsDic;
        /// IDs missing from the map or not numeric are kept as written. Example: "A+[ABR_5_7]*2"
        /// with map {5:50, 7:70} splits into "A+" and "5_7]*2", rebuilds "A+[ABR_50" then "_70]",
        /// appends the remaining "*2" and returns "A+[ABR_50_70]*2".
        /// </summary>
        private string ReplaceABRBookmark(string formula, Dictionary<long, long> fieldIDsDic)
        {
            Log.GetLog().DebugFormat("Entering ReplaceABRBookmark, formula: {0}", formula);

            // A formula without any bookmark is returned unchanged, and only the log entries
            // differ.
            if (formula.Contains("[ABR_"))
            {
                var newFormula = "";
                // StringSplitOptions.None keeps empty entries, so index 0 always holds the text
                // before the first bookmark; it is an empty string when the formula starts with
                // one.
                var frmlSplit = formula.Split(new[] { "[ABR_" }, StringSplitOptions.None).ToList();
                if (frmlSplit.Count > 1)
                {
                    newFormula = frmlSplit[0];
                    Log.GetLog().DebugFormat("formula {0} has ABR values", formula);
                    for (var i = 1; i < frmlSplit.Count; i++)
                    {
                        // Splitting on "]" separates the bookmark body (element 0) from the text
                        // that follows it up to the next bookmark; later "]" characters are joined
                        // back below.
                        var suffixSplit = frmlSplit[i].Split(new[] { "]" }, StringSplitOptions.None).ToList();

                        if (suffixSplit.Count > 0)
                        {
                            var abrValue = suffixSplit[0];
                            Log.GetLog().DebugFormat("found ABR_{0} in formula {1}", abrValue, formula);

                            // RemoveEmptyEntries means "5__7" still yields two parts, while a body
                            // such as "5" yields one part and falls to the not-correct-format
                            // branch.
                            var abrSplit = abrValue.Split(new[] { "_" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            if (abrSplit.Count > 1)
                            {
                                long fieldID;
                                if (long.TryParse(abrSplit[0], out fieldID))
                                {
                                    if (fieldIDsDic.ContainsKey(fieldID))
                                    {
                                        var newFieldID = fieldIDsDic[fieldID];
                                        Log.GetLog().DebugFormat("replacing fieldID: {0} with: {1} in formula {2}", fieldID, newFieldID, formula);
                                        // The prefix is written again here because the split on
                                        // "[ABR_" removed it from the pieces.
                                        newFormula += "[ABR_" + newFieldID;
                                    }
                                    else
                                    {
                                        Log.GetLog().DebugFormat("fieldID: {0} doesn't exist in fieldIDsDic, skipping changing formula {1}", fieldID, formula);
                                        // An ID that belongs to a field outside the package keeps
                                        // its old value, so the bookmark still points at the same
                                        // field.
                                        newFormula += "[ABR_" + fieldID;
                                    }
                                }
                                else
                                {
                                    Log.GetLog().DebugFormat("fieldID: {0} in formula {1} is not a number", abrSplit[0], formula);
                                    newFormula += "[ABR_" + abrSplit[0];
                                }

                                // The second part is handled the same way as the first and closes
                                // the bookmark with "]".
                                long childFieldID;
                                if (long.TryParse(abrSplit[1], out childFieldID))
                                {
                                    if (fieldIDsDic.ContainsKey(childFieldID))
                                    {
                                        var newFieldID = fieldIDsDic[childFieldID];
                                        Log.GetLog().DebugFormat("replacing fieldID: {0} with: {1} in formula {2}", childFieldID, newFieldID, formula);
                                        newFormula += "_" + newFieldID + "]";
                                    }
                                    else
                                    {
                                        Log.GetLog().DebugFormat("fieldID: {0} doesn't exist in fieldIDsDic, skipping changing formula {1}", childFieldID, formula);
                                        newFormula += "_" + childFieldID + "]";
                                    }
                                }
                                else
                                {
                                    Log.GetLog().DebugFormat("fieldID: {0} in formula {1} is not a number", abrSplit[1], formula);
                                    newFormula += "_" + abrSplit[1] + "]";
                                }
                            }
                            else
                            {
                                Log.GetLog().DebugFormat("formula: {0} is not in the correct format", formula);
                                // A malformed body is copied back with its prefix and a closing
                                // bracket, so the text is kept as it was.
                                newFormula += "[ABR_" + abrValue + "]";
                            }
                        }

                        // With more than one piece there was text after the bookmark's "]".
                        // Dropping the body piece and joining the rest with "]" restores that
                        // text, including any brackets inside it.
                        if (suffixSplit.Count > 1)
                        {
                            suffixSplit.RemoveAt(0);
                            newFormula += string.Join("]", suffixSplit);
                            Log.GetLog().DebugFormat("new formula after adding suffix: {0}", newFormula);
                        }
                    }

                    formula = newFormula;
                }
            }
            else
            {
                Log.GetLog().DebugFormat("formula {0} doesn't contain ABR", formula);
            }

            Log.GetLog().DebugFormat("Exiting ReplaceABRBookmark, new formula: {0}", formula);

            return formula;
        }

        /// <summary>
        /// Returns one UPDATE statement ending in CRLF, or an empty string, so callers can
        /// concatenate the results for many fields. Precondition: field.FieldID must be a key of
        /// fieldIDsDic, because the indexer in the log calls throws KeyNotFoundException otherwise.
        /// </summary>
        private string GetUpdateExtraSql(ABField field, Dictionary<long, long> fieldIDsDic)
        {
            var sql = "";
            Log.GetLog().Debug("Entering GetUpdateExtraSql for fieldID: " + field.FieldID + " (new value: " + fieldIDsDic[field.FieldID] + ")");

            long id;
            // Extra is treated as a field reference only when it parses as a long; any other
            // content needs no remapping.
            if (!string.IsNullOrEmpty(field.Extra) && long.TryParse(field.Extra, out id))
            {
                if (fieldIDsDic.ContainsKey(id))
                {
                    Log.GetLog()
                        .Debug("Field " + field.FieldID + "(new value: " + fieldIDsDic[field.FieldID] +
                               ") has long value in column Extra: " + field.Extra + ", updating to new value: " + fieldIDsDic[id]);
                    // The new ID is written as an N'' string literal, while the WHERE clause
                    // targets the field's new ID rather than its package ID.
                    sql += "UPDATE ABFields SET Extra = N'" + fieldIDsDic[id] + "' WHERE FieldID = " + fieldIDsDic[field.FieldID] +
                           "\r\n";
                }
                else
                {
                    Log.GetLog()
                        .Debug("Field " + field.FieldID + "(new value: " + fieldIDsDic[field.FieldID] + ") has long value in column Extra: " +
                               field.Extra + ", but doesnt have a new value in fieldIDsDic");
                }
            }

            Log.GetLog().Debug("Exiting GetUpdateExtraSql for fieldID: " + field.FieldID + " (new value: " + fieldIDsDic[field.FieldID] + ")");

            return sql;
        }

        /// <summary>
        /// Remaps the parent field of lookup foreign key fields, using the same return rules and
        /// the same precondition on field.FieldID as GetUpdateExtraSql.
        /// </summary>
        private string GetUpdateLookupParentIDSql(ABField field, Dictionary<long, long> fieldIDsDic)
        {
            var sql = "";

            Log.GetLog().Debug("Entering GetUpdateLookupParentIDSql for fieldID: " + field.FieldID + " (new value: " + fieldIDsDic[field.FieldID] + ")");

            if (field.LookupParentID != null)
            {
                // Only the two lookup foreign key data types have a parent that is another field;
                // other types keep LookupParentID untouched.
                if (field.DataType == (int)DataTypesEnum.LookupForeignKey ||
                    field.DataType == (int)DataTypesEnum.LookupForeignKeyNoCache)
                {
                    if (fieldIDsDic.ContainsKey((long)field.LookupParentID))
                    {
                        Log.GetLog()
                            .Debug("Field " + field.FieldID + "(new value: " + fieldIDsDic[field.FieldID] +
                                   ") has value in column LookupParentID: " + field.LookupParentID + ", updating to new value: " +
                                   fieldIDsDic[(long)field.LookupParentID]);
                        sql += "UPDATE ABFields SET LookupParentID = " + fieldIDsDic[(long)field.LookupParentID] + " WHERE FieldID = " +
                               fieldIDsDic[field.FieldID] + "\r\n";
                    }
                    else
                    {
                        Log.GetLog()
                            .Debug("Field " + field.FieldID + "(new value: " + fieldIDsDic[field.FieldID] + ") has value in column LookupParentID: " + field
                                .LookupParentID + ", but doesnt have a new value in fieldIDsDic");
                    }
                }
            }

            Log.GetLog().Debug("Exiting GetUpdateLookupParentIDSql for fieldID: " + field.FieldID + " (new value: " + fieldIDsDic[field.FieldID] + ")");

            return sql;
        }

        /// <summary>
        /// Maps each package lookup value ID to the ID of the row on this server with the same
        /// target field and the same SortOrder. Example: package value {FieldID 12, SortOrder 3,
        /// LookupID 900} with custom field map {12:40} builds key "40_3"; if that row has LookupID
        /// 77 the result holds 900→77. Every package FieldID must be in existingCustomFieldsIDsDic
        /// and every key must be found, or an indexer throws.
        /// </summary>
        private Dictionary<long, long> ParseExistingLookupValues(Database db, string tempFolder, Dictionary<long, long> existingCustomFieldsIDsDic, bool ignoreInactive = false)
        {
            Log.GetLog().Debug("Entering ParseExistingLookupValues");

            Log.GetLog().Debug("Getting ExistingLookupValues json from file: " + tempFolder + "\\ExistingLookupValues.json");
            var existingLookupValuesJson = File.ReadAllText(tempFolder + "\\ExistingLookupValues.json");
            Log.GetLog().Debug("Existing lookup value json: " + existingLookupValuesJson);

            Log.GetLog().Debug("Parsing existing lookup values");
            var existingLookupValues = JSONHelper.ToObject<List<ABLookupValue>>(existingLookupValuesJson);
            if (ignoreInactive)
            {
                Log.GetLog().DebugFormat("ignoreInactive is set to true, filtering existingLookupValues. Count before filter: {0}", existingLookupValues.Count);
                // With ignoreInactive, values whose Enabled is null or false are dropped before
                // matching, so they get no mapping.
                existingLookupValues = existingLookupValues.Where(x => x.Enabled != null && x.Enabled == true).ToList();
                Log.GetLog().DebugFormat("Count after filter: {0}", existingLookupValues.Count);
            }
            var existingLookupValuesIDsDic = new Dictionary<long, long>();

            Log.GetLog().Debug("getting field ids to fetch from DB");
            // Collects the distinct target field IDs so the query below fetches only their lookup
            // rows.
            var fieldIdsHashSet = new HashSet<long>();
            foreach (var lookupValue in existingLookupValues)
            {
                if (!fieldIdsHashSet.Contains(existingCustomFieldsIDsDic[lookupValue.FieldID]))
                {
                    fieldIdsHashSet.Add(existingCustomFieldsIDsDic[lookupValue.FieldID]);
                }
            }

            var fieldIds = string.Join(",", fieldIdsHashSet);
            Log.GetLog().Debug("Getting field " + fieldIds + " from DB");
            if (string.IsNullOrEmpty(fieldIds))
            {
                fieldIds = "-1"; //prevent error in case no field exists in the data
            }
            var sql = "SELECT * FROM ABLookupValues WHERE FieldID IN (" + fieldIds + ")";
            var lookupValuesFromDB = db.Fetch<ABLookupValue>(sql);
            Dictionary<string, ABLookupValue> lookupValuesFromDBDic;

            try
            {
                // ToDictionary throws when two rows share a FieldID and SortOrder, and the catch
                // below handles that case. The catch takes any exception and rebuilds the
                // dictionary with a fallback that cannot fail on duplicate keys.
                lookupValuesFromDBDic = lookupValuesFromDB.ToDictionary(lv => lv.FieldID + "_" + lv.SortOrder);
            }
            catch (Exception e)
            {
                Log.GetLog().Error(
                    "Error creating lookupValuesFromDBDic, probably because sort order is wrong due to bug in DataBase script, fixing lookup values and trying again",
                    e);
                lookupValuesFromDBDic = FixLookupValuesFromDB(db, sql);
            }

            Log.GetLog().Debug("Creating existingLookupValuesIDsDic");
            foreach (var lookupValue in existingLookupValues)
            {
                // The key must use the target field ID, because the database rows carry this
                // server's FieldIDs, not the package's.
                var lookupValueFromDB = lookupValuesFromDBDic[existingCustomFieldsIDsDic[lookupValue.FieldID] + "_" + lookupValue.SortOrder];
                // Add throws if the package lists the same LookupID twice.
                existingLookupValuesIDsDic.Add(lookupValue.LookupID, lookupValueFromDB.LookupID);
                Log.GetLog().Debug("Existing lookup value: " + lookupValue.LookupValue + ", old value: " + lookupValue.LookupID + ", new value: " +
                                   existingLookupValuesIDsDic[lookupValue.LookupID]);
            }

            Log.GetLog()
                .Debug("Exiting ParseExistingLookupValues, existingLookupValuesIDsDic: [" + string.Join(",", existingLookupValuesIDsDic.Keys.Select(k => "{" + k + ":" + existingLookupValuesIDsDic[k] + "}")) + "]");

            return existingLookupValuesIDsDic;
        }

        /// <summary>
        /// Renumbers SortOrder for the two fields whose IDs come from the RecurrenceFieldID and
        /// RecurrenceIntervalFieldID server settings, then runs the caller's query again. It
        /// returns a FieldID_SortOrder dictionary that keeps the first row for any key that still
        /// repeats.
        /// </summary>
        private Dictionary<string, ABLookupValue> FixLookupValuesFromDB(Database db, string fetchSql)
        {
            Log.GetLog().Debug("Entering FixLookupValuesFromDB");

            // The default -1 applies when the setting is missing, and then the WHERE clause below
            // matches no field.
            var recurrenceID = SettingsModal.Modal.GetServerSettings("RecurrenceFieldID", -1);
            var recurrenceIntervalID = SettingsModal.Modal.GetServerSettings("RecurrenceIntervalFieldID", -1);

            // Each UPDATE assigns the running variable to SortOrder and increments it for every
            // row it touches, which gives that field consecutive sort orders. The variable is
            // reset to -1 before the second field is renumbered.
            var sql = @"DECLARE @@SortOrder INT = -1
UPDATE ABLookupValues
SET SortOrder = @@SortOrder, @@SortOrder = @@SortOrder + 1
FROM ABLookupValues
WHERE FieldID = " + recurrenceID + @"

SET @@SortOrder = -1
UPDATE ABLookupValues
SET SortOrder = @@SortOrder, @@SortOrder = @@SortOrder + 1
FROM ABLookupValues
WHERE FieldID = " + recurrenceIntervalID;

            db.Execute(sql);
            // The rows are fetched again because the caller's earlier result holds the SortOrders
            // from before renumbering.
            var lookupValues = db.Fetch<ABLookupValue>(fetchSql);

            var lookupValuesFromDBDic = new Dictionary<string, ABLookupValue>();
            foreach (var lookupValue in lookupValues)
            {
                var key = lookupValue.FieldID + "_" + lookupValue.SortOrder;
                // Duplicates can remain for fields other than the two renumbered ones; keeping the
                // first row avoids the exception that ToDictionary raised.
                if (!lookupValuesFromDBDic.ContainsKey(key))
                {
                    lookupValuesFromDBDic.Add(key, lookupValue);
                }
            }

            Log.GetLog().Debug("Exiting FixLookupValuesFromDB");

            return lookupValuesFromDBDic;
        }

        /// <summary>
        /// Builds the map from the package's custom field IDs to this server's IDs. Each JSON entry
        /// pairs a server settings name with the old field ID, and the new ID is read from that
        /// setting, or -1 when the setting is absent.
        /// </summary>
        private Dictionary<long, long> ParseExistingCustomFields(string tempFolder)
        {
            Log.GetLog().Debug("Entering ParseExistingCustomFields");

            Log.GetLog().Debug("Getting ExistingCustomFields json from file: " + tempFolder + "\\ExistingCustomFields.json");
            var existingCustomFieldsJson = File.ReadAllText(tempFolder + "\\ExistingCustomFields.json");
            Log.GetLog().Debug("Existing Custom Fields json: " + existingCustomFieldsJson);

            Log.GetLog().Debug("Parsing existing custom fields");
            var existingCustomFields = JSONHelper.ToObject<List<NameLongValue>>(existingCustomFieldsJson);
            var existingCustomFieldsIDsDic = new Dictionary<long, long>();

            foreach (var customField in existingCustomFields)
            {
                // When an old ID is repeated, the first entry wins, so Add cannot throw on the
                // duplicate.
                if (!existingCustomFieldsIDsDic.ContainsKey(customField.Value))
                {
                    var fieldName = customField.Name;
                    Log.GetLog().Debug("Getting value for " + fieldName);
                    existingCustomFieldsIDsDic.Add(customField.Value,
                        SettingsModal.Modal.GetServerSettings(customField.Name, -1));
                    Log.GetLog().Debug("Existing custom field: " + fieldName + ", old value: " + customField.Value + ", new value: " +
                                       existingCustomFieldsIDsDic[customField.Value]);
                }
            }

            Log.GetLog()
                .Debug("Exiting ParseExistingCustomFields, existingCustomFieldsIDsDic: [" + string.Join(",", existingCustomFieldsIDsDic.Keys.Select(k => "{" + k + ":" + existingCustomFieldsIDsDic[k] + "}")) + "]");

            return existingCustomFieldsIDsDic;
        }

        /// <summary>
        /// Inserts every packaged attachment as a new row owned by the importing principal and
        /// returns old AttachID → new AttachID.
        /// </summary>
        private Dictionary<long, long> AddAttachments(Database db, PrincipalItem principal, string tempFolder)
        {
            Log.GetLog().Debug("Entering AddAttachments");

            Log.GetLog().Debug("Getting Attachments json from file: " + tempFolder + "\\Attachments.json");
            var attachmentsJson = File.ReadAllText(tempFolder + "\\Attachments.json");
            Log.GetLog().Debug("Attachments json: " + attachmentsJson);

            Log.GetLog().Debug("Parsing attachments");
            var attachments = JSONHelper.ToObject<List<ABAttachment>>(attachmentsJson);
            var attachmentsIDsDic = new Dictionary<long, long>();

            foreach (var attachment in attachments)
            {
                // Attribution and timestamp are replaced, so the rows show the importer and the
                // import time instead of the package's values.
                attachment.AttachedBy = principal.PrincipalID;
                attachment.AttachedByDelegate = principal.PrincipalID;
                attachment.AttachedOn = DateTime.Now;
                Log.GetLog().Debug("Inserting attachment: " + attachment.AttachID + " to DB");
                var oldAttachID = attachment.AttachID;
                // Insert returns the new identity as an object; it is unboxed as decimal and then
                // converted, because unboxing that object straight to long would throw.
                var newAttachID = (long)(decimal)db.Insert(attachment);
                Log.GetLog().Debug("attachment " + oldAttachID + " was added to DB, new AttachID: " + newAttachID);
                attachmentsIDsDic.Add(oldAttachID, newAttachID);
            }

            Log.GetLog()
                .Debug("Exiting AddAttachments, attachmentsIDsDic: [" + string.Join(",", attachmentsIDsDic.Keys.Select(k => "{" + k + ":" + attachmentsIDsDic[k] + "}")) + "]");

            return attachmentsIDsDic;
        }

        /// <summary>
        /// Inserts the packaged stages under the new solution IDs and returns old StageID → new
        /// StageID. It needs the map from AddSolutions, so it must run after it.
        /// </summary>
        private Dictionary<long, long> AddStages(Database db, PrincipalItem principal, string tempFolder, Dictionary<long, long> solutionsIDsDic)
        {
            Log.GetLog().Debug("Entering AddStages");

            Log.GetLog().Debug("Getting Stages json from file: " + tempFolder + "\\Stages.json");
            var stagesJson = File.ReadAllText(tempFolder + "\\Stages.json");
            Log.GetLog().Debug("Stages json: " + stagesJson);

            Log.GetLog().Debug("Parsing stages");
            var stages = JSONHelper.ToObject<List<ABStage>>(stagesJson);
            var stagesIDsDic = new Dictionary<long, long>();

            foreach (var stage in stages)
            {
                stage.CreatedBy = principal.PrincipalID;
                stage.CreatedOn = DateTime.Now;
                // Stages of solutions that were not inserted, for example ones filtered out as
                // inactive, are skipped. They are absent from the returned map, so lookups into it
                // for them would fail.
                if (!solutionsIDsDic.ContainsKey(stage.SolutionID))
                {
                    Log.GetLog().Debug("Stage " + stage.StageID + " belongs to solution " + stage.SolutionID + " which was not added, skipping stage");
                    continue;
                }
                Log.GetLog().Debug("Stage previous solutionID is: " + stage.SolutionID + ", new solutionID is: " + solutionsIDsDic[stage.SolutionID]);
                stage.SolutionID = solutionsIDsDic[stage.SolutionID];
                Log.GetLog().Debug("Inserting stage: " + stage.StageID + " to DB");
                var oldStageID = stage.StageID;
                var newStageID = (long)(decimal)db.Insert(stage);
                Log.GetLog().Debug("stage " + oldStageID + " was added to DB, new StageID: " + newStageID);
                stagesIDsDic.Add(oldStageID, newStageID);
            }

            Log.GetLog()
                .Debug("Exiting AddStages, stagesIDsDic: [" + string.Join(",", stagesIDsDic.Keys.Select(k => "{" + k + ":" + stagesIDsDic[k] + "}")) + "]");

            return stagesIDsDic;
        }

        /// <summary>
        /// Inserts the packaged solutions, optionally only those whose Active is true, and returns
        /// old SolutionID → new SolutionID.
        /// </summary>
        private Dictionary<long, long> AddSolutions(Database db, PrincipalItem principal, string tempFolder, bool ignoreInactive = false)
        {
            Log.GetLog().Debug("Entering AddSolutions");

            Log.GetLog().Debug("Getting Solutions json from file: " + tempFolder + "\\Solutions.json");
            var solutionsJson = File.ReadAllText(tempFolder + "\\Solutions.json");
            Log.GetLog().Debug("Solutions json: " + solutionsJson);

            Log.GetLog().Debug("Parsing solutions");
            var solutions = JSONHelper.ToObject<List<ABSolution>>(solutionsJson);
            if (ignoreInactive)
            {
                Log.GetLog().DebugFormat("ignoreInactive is set to true, filtering solutions. Count before filter: {0}", solutions.Count);
                solutions = solutions.Where(x => x.Active != null && x.Active == true).ToList();
                Log.GetLog().DebugFormat("Count after filter: {0}", solutions.Count);
            }

            var solutionsIDsDic = new Dictionary<long, long>();

            foreach (var solution in solutions)
            {
                solution.CreatedBy = principal.PrincipalID;
                solution.CreatedOn = DateTime.Now;
                Log.GetLog().Debug("Inserting solution: " + solution.SolutionID + " to DB");
                var oldSolutionID = solution.SolutionID;
                var newSolutionID = (long)(decimal)db.Insert(solution);
                Log.GetLog().Debug("solution " + oldSolutionID + " was added to DB, new SolutionID: " + newSolutionID);
                solutionsIDsDic.Add(oldSolutionID, newSolutionID);

                // Each new solution gets a Modify right for the importing principal, so the
                // importer can access and edit the solution once the import is done.
                var solutionRight = new ABSolutionRight { SolutionID = newSolutionID, PrincipalID = principal.PrincipalID, AccessRight = (int)AccessRightsEnum.Modify };
                Log.GetLog().Debug("Adding solution right for solutionID: " + solutionRight.SolutionID + " and principalID: " + solutionRight.PrincipalID);
                db.Insert(solutionRight);
            }

            Log.GetLog()
                .Debug("Exiting AddSolutions, solutionsIDDic: [" + string.Join(",", solutionsIDsDic.Keys.Select(k => "{" + k + ":" + solutionsIDsDic[k] + "}")) + "]");

            return solutionsIDsDic;
        }

        /// <summary>
        /// Finds the first template name this owner does not yet use, trying name, name(1), name(2)
        /// and so on. Example: if "Report" and "Report(1)" exist, it returns "Report(2)".
        /// </summary>
        private string GetNewTemplateName(Database db, string name, long ownerID, int index)
        {
            Log.GetLog().Debug("Entering GetNewTemplateName, name: " + name + ", ownerID: " + ownerID + ", index: " + index);
            try
            {
                var newName = name;
                if (index > 0)
                {
                    newName += "(" + index + ")";
                }

                var sql = "SELECT * FROM ABTemplates WHERE OwnerID = @0 AND Name = @1";
                var list = db.Fetch<ABTemplate>(sql, ownerID, newName);
                if (list.Count == 0)
                {
                    name = newName;
                }
                else
                {
                    // The unsuffixed name is passed on with the next index, so suffixes do not
                    // pile up as in "Report(1)(2)".
                    name = GetNewTemplateName(db, name, ownerID, index + 1);
                }
            }
            catch (Exception e)
            {
                // On a database error the exception is only logged, and the name known at that
                // point is returned.
                Log.GetLog().Debug("Error in GetNewTemplateName, template name:" + name, e);
            }

            Log.GetLog().Debug("Exiting GetNewTemplateName, name: " + name + ", ownerID: " + ownerID + ", index: " + index);
            return name;
        }

        /// <summary>
        /// Same search as GetNewTemplateName, but a name counts as taken when any view has it,
        /// because no owner filter applies.
        /// </summary>
        private string GetNewViewName(Database db, string name, int index)
        {
            Log.GetLog().Debug("Entering GetNewViewName, name: " + name + ", index: " + index);
            try
            {
                var newName = name;
                if (index > 0)
                {
                    newName += "(" + index + ")";
                }

                var sql = "SELECT * FROM ABViews WHERE Name = @0";
                // Rows are read as ABTemplate, and only the count is used to decide whether the
                // name is free.
                var list = db.Fetch<ABTemplate>(sql, newName);
                if (list.Count == 0)
                {
                    name = newName;
                }
                else
                {
                    name = GetNewViewName(db, name, index + 1);
                }
            }
            catch (Exception e)
            {
                Log.GetLog().Debug("Error in GetNewViewName, template name:" + name, e);
            }

            Log.GetLog().Debug("Exiting GetNewViewName, name: " + name + ", index: " + index);
            return name;
        }

        /// <summary>
        /// Writes the uploaded package to &lt;temp&gt;\Solution.zip and extracts it into
        /// &lt;temp&gt;\Solution. The returned folder is the tempFolder that every Add* and Parse*
        /// method reads its JSON file from.
        /// </summary>
        private string CreateJSONsTempFolder(Stream fileStrem)
        {
            Log.GetLog().Debug("Entering CreateJSONsTempFolder");

            Log.GetLog().Debug("Creating temp folder");
            // GetTempFolder must run first, because it clears the leftover folder and zip from an
            // earlier import. ExtractToDirectory fails when a file it would write already exists.
            var tempFolder = GetTempFolder();
            var zipPath = tempFolder + ".zip";

            Log.GetLog().Debug("Creating zip file");
            CreateZipFile(zipPath, fileStrem);
            Log.GetLog().Debug("Extracting zip file: " + zipPath + " to folder: " + tempFolder);
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, tempFolder);

            Log.GetLog().Debug("Exiting CreateJSONsTempFolder");
            return tempFolder;
        }

        /// <summary>
        /// Copies the whole input stream into a new file at zipPath; File.Create replaces any file
        /// already there.
        /// </summary>
        private void CreateZipFile(string zipPath, Stream inputStream)
        {
            using (var fileStream = File.Create(zipPath))
            {
                // The stream is rewound first because it may already have been read, and copying
                // starts at its current position. This needs a seekable stream.
                inputStream.Seek(0, SeekOrigin.Begin);
                inputStream.CopyTo(fileStream);
            }
        }

        /// <summary>
        /// Returns a fixed folder under the system temp path, deleted and recreated empty on each
        /// call. It also deletes the matching zip so the next copy starts from a new file.
        /// </summary>
        private string GetTempFolder()
        {
            Log.GetLog().Debug("Entering GetTempFolder");
            var folderName = Path.GetTempPath() + "Solution";
            var zipPath = folderName + ".zip";
            if (Directory.Exists(folderName))
            {
                Directory.Delete(folderName, true);
            }
            Directory.CreateDirectory(folderName);

            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }
            Log.GetLog().Debug("Exiting GetTempFolder, path: " + folderName);

            return folderName;
        }
    }
}
