/*
 * Imports field definitions from an extracted Fields.json into the database and rewrites the field
 * IDs embedded in field formats and template formulas so that they point at the newly assigned
 * rows. AddFields inserts each field that has no existing mapping and records each old ID with its
 * new ID. It also grants field rights and then passes the mapping to UpdateFields, which collects
 * per-field UPDATE statements and runs them as one batch. GetUpdateFormulaSql does the same for
 * template formulas, handing COUNT( and COUNTVALUE( argument lists to ReplaceCountFormula and
 * ReplaceCountValueFormula. The old-to-new ID dictionary is the shared state, and the rewriters
 * here leave numeric IDs that have no mapping unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using Newtonsoft.Json;
using NPoco;
using SelraNia.Shared;
using SelraNia.Server.Calculations;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Resources;
using System.Data.SqlClient;
using System.Collections.Concurrent;

namespace SelraNia.Server.AdminConsole
{
    public partial class SolutionsLogic : BaseModal
    {
        #region Methods
        #region AddData

        /// <summary>
        /// Returns a dictionary from field IDs as they appear in the file to database IDs, covering
        /// the inserted fields plus every entry of existingCustomFieldsDic. The three out lists
        /// still hold IDs from the file on both sides, so the caller must translate them through
        /// the returned dictionary after all fields exist.
        /// </summary>
        private Dictionary<long, long> AddFields(Database db, PrincipalItem principal, string tempFolder, Dictionary<long, long> existingCustomFieldsDic, out List<IDLong> inheritsFromFields, out List<IDNameItem> extraFields, out List<IDLong> fieldsCustomTabs)
        {
            Log.GetLog().Debug("Entering AddFields");
            Log.GetLog().Debug("Getting Fields json from file: " + tempFolder + @"\Fields.json");
            // The folder and file name are joined with a backslash. If Fields.json is absent,
            // File.ReadAllText throws and nothing has been inserted yet.
            string fieldsJsonString = File.ReadAllText(tempFolder + @"\Fields.json");
            Log.GetLog().Debug("fields json: " + fieldsJsonString);
            Log.GetLog().Debug("Parsing fields");
            List<ABField> fields = JSONHelper.ToObject<List<ABField>>(fieldsJsonString);
            Dictionary<long, long> fieldIDsDic = new Dictionary<long, long>();
            inheritsFromFields = new List<IDLong>();
            extraFields = new List<IDNameItem>();
            fieldsCustomTabs = new List<IDLong>();
            foreach (ABField field in fields)
            {
                // A field whose file ID is already a key of existingCustomFieldsDic is neither
                // inserted nor updated. Its existing mapping is merged into the result at the end.
                if (!existingCustomFieldsDic.ContainsKey(field.FieldID))
                {
                    // Resets TStamp and stamps creation and ownership with the importing principal
                    // and the local time, replacing whatever the file carried.
                    field.TStamp = 0;
                    field.CreatedOn = DateTime.Now;
                    field.CreatedBy = principal.PrincipalID;
                    field.OwnerID = principal.PrincipalID;

                    // Both ID and Value are file IDs here, because the inherited-from field may
                    // not have been inserted yet.
                    if (field.InheritsFrom != null)
                    {
                        Log.GetLog().Debug("field: " + field.FieldID + " has InheritsFrom value, adding to list");
                        inheritsFromFields.Add(new IDLong() { ID = field.FieldID, Value = field.InheritsFrom.Value });
                    }
                    if (!string.IsNullOrEmpty(field.Extra))
                    {
                        // Only a separator entry that also has a LookupParentID is recorded, and
                        // that parent ID is still the file's ID.
                        if (field.Extra.StartsWith("ABSeperator"))
                        {
                            if (field.LookupParentID != null)
                            {
                                fieldsCustomTabs.Add(new IDLong() { ID = field.FieldID, Value = field.LookupParentID.Value });
                            }
                        }
                        // The full Extra string, including its prefix, is passed back as the Name.
                        if (field.Extra.StartsWith("publicView:"))
                        {
                            extraFields.Add(new IDNameItem() { ID = field.FieldID, Name = field.Extra });
                        }
                    }

                    Log.GetLog().Debug("Inserting field: " + field.FieldID + " to DB");
                    long fieldID = field.FieldID;
                    // The insert result is unboxed as decimal first. Unboxing an object straight
                    // to long only works when the boxed value is already a long, so the direct
                    // cast would throw otherwise.
                    long newFieldID = (long)(decimal)db.Insert(field);
                    Log.GetLog().Debug("field " + fieldID + " was added to DB, new FieldID: " + newFieldID);
                    // Dictionary.Add throws when the file lists the same FieldID twice, and that
                    // happens after the second row has already been inserted.
                    fieldIDsDic.Add(fieldID, newFieldID);
                    // Puts the file's ID back on the object in case the insert changed it.
                    // UpdateFields and GetUpdateFormatSql index fieldIDsDic by field.FieldID, and
                    // that dictionary is keyed by file IDs.
                    field.FieldID = fieldID;

                    // Every inserted field gets a right row for the importing principal with
                    // AccessRight 1.
                    ABFieldRight fieldRight = new ABFieldRight
                    {
                        FieldID = newFieldID,
                        PrincipalID = principal.PrincipalID,
                        AccessRight = 1
                    };
                    Log.GetLog().Debug("Adding field right for fieldID: " + fieldRight.FieldID + " and principalID: " + fieldRight.PrincipalID);
                    db.Insert(fieldRight);

                    // A second right, for principal 1 with AccessRight 4, is added only when
                    // IsPrivate is explicitly false. A null or true value adds nothing.
                    if (field.IsPrivate != null)
                    {
                        if (field.IsPrivate.Value == false)
                        {
                            ABFieldRight defaultFieldRight = new ABFieldRight
                            {
                                FieldID = newFieldID,
                                PrincipalID = 1,
                                AccessRight = 4
                            };
                            Log.GetLog().Debug("Adding field right for fieldID: " + fieldRight.FieldID + " and principalID: 1");
                            db.Insert(defaultFieldRight);
                        }
                    }
                }
                else
                {
                    Log.GetLog().Debug("Field " + field.FieldID + " is already in DB, skipping insert");
                }
            }

            Log.GetLog().Debug("Finished adding all fields to DB, iterating on fields again to update values:(LookupParentID, Format, Formula, Extra)");
            // At this point fieldIDsDic holds only the fields inserted above, so the references
            // rewritten inside UpdateFields are mapped through those entries alone.
            UpdateFields(db, fieldIDsDic, fields, existingCustomFieldsDic);

            Log.GetLog().Debug("Adding existing fields to fieldIDsDic");
            // Adds the pre-existing mappings afterwards, so the caller gets one dictionary for
            // every field. Keys already present keep the inserted mapping.
            foreach (long key in existingCustomFieldsDic.Keys)
            {
                if (!fieldIDsDic.ContainsKey(key))
                {
                    fieldIDsDic.Add(key, existingCustomFieldsDic[key]);
                }
            }
            Log.GetLog().Debug("Exiting AddFields, fieldIDsDic: [" + string.Join(",", fieldIDsDic.Keys.Select(k => "{" + k + ":" + fieldIDsDic[k] + "}").ToList()) + "]");

            return fieldIDsDic;
        }

        /// <summary>
        /// Builds the post-insert UPDATE statements for each newly inserted field, in the order
        /// lookup parent, extra, format, and runs them in a single Execute call. Fields present in
        /// existingCustomFieldsDic contribute nothing.
        /// </summary>
        private void UpdateFields(Database db, Dictionary<long, long> fieldIDsDic, List<ABField> fields, Dictionary<long, long> existingCustomFieldsDic)
        {
            Log.GetLog().Debug("Entering UpdateFields");
            // Each helper returns an empty string when it has nothing to change, so the
            // concatenation stays empty if no field needs an update.
            string sql = "";
            foreach (ABField field in fields)
            {
                if (!existingCustomFieldsDic.ContainsKey(field.FieldID))
                {
                    sql += GetUpdateLookupParentIDSql(field, fieldIDsDic);
                    sql += GetUpdateExtraSql(field, fieldIDsDic);
                    sql += GetUpdateFormatSql(field, fieldIDsDic);
                }
                else
                {
                    Log.GetLog().Debug("Field " + field.FieldID + " is already in DB, skipping update");
                }
            }
            // With no statements, no database call is made at all.
            if (!string.IsNullOrEmpty(sql))
            {
                Log.GetLog().Debug("Running UPDATE on ABFields, SQL:\r\n" + sql);
                db.Execute(sql);
            }
            else
            {
                Log.GetLog().Debug("no need to update ABFields");
            }
            Log.GetLog().Debug("Exiting UpdateFields");
        }

        /// <summary>
        /// Returns one UPDATE statement, terminated by CRLF, that stores the remapped Format of a
        /// new field, or an empty string when Format is null or empty. Precondition: field.FieldID
        /// must be a key of fieldIDsDic, because even the entry log indexes it and would throw
        /// KeyNotFoundException otherwise.
        /// </summary>
        private string GetUpdateFormatSql(ABField field, Dictionary<long, long> fieldIDsDic)
        {
            string sql = "";
            Log.GetLog().Debug("Entering GetUpdateFormatSql for fieldID: " + field.FieldID + " (new value: " + fieldIDsDic[field.FieldID] + ")");
            if (!string.IsNullOrEmpty(field.Format))
            {
                Log.GetLog().Debug("field " + field.FieldID + " (new value: " + fieldIDsDic[field.FieldID] + ") has Format: " + field.Format + ", fetching IDs");
                Log.GetLog().Debug("getting abp values from format in field " + field.FieldID + " (new value: " + fieldIDsDic[field.FieldID] + ")");
                // Collects the IDs referenced as [ABP_n] and [AB_n]. Both kinds are run through
                // the same replacement pair below, whichever list an ID came from.
                List<long> fieldIDsFromFormat = GetFieldIDsFromFormat(field.Format, "[ABP_", "]");
                Log.GetLog().Debug("getting ab values from format in field " + field.FieldID + " (new value: " + fieldIDsDic[field.FieldID] + ")");
                fieldIDsFromFormat.AddRange(GetFieldIDsFromFormat(field.Format, "[AB_", "]"));
                foreach (long fieldID in fieldIDsFromFormat)
                {
                    // An ID without a mapping is left as written in the format.
                    if (fieldIDsDic.ContainsKey(fieldID))
                    {
                        long newValue = fieldIDsDic[fieldID];
                        Log.GetLog().Debug("replacing fieldID: " + fieldID + " with: " + newValue + " in format of field " + field.FieldID + " (new value: " + fieldIDsDic[field.FieldID] + ")");
                        field.Format = field.Format.Replace("[AB_" + fieldID + "]", "[AB_\u0001" + newValue + "]");
                        field.Format = field.Format.Replace("[ABP_" + fieldID + "]", "[ABP_\u0001" + newValue + "]");
                    }
                    else
                    {
                        Log.GetLog().Debug("fieldID: " + fieldID + " doesn't exist in fieldIDsDic, skipping changing format of field " + field.FieldID + " (new value: " + fieldIDsDic[field.FieldID] + ")");
                    }
                }

                // Removes the guard characters once every replacement is done, leaving plain
                // "[AB_7]".
                field.Format = field.Format.Replace("_\u0001", "_");
                // Link lists are rewritten after the bracketed references, on the already-updated
                // text.
                field.Format = ReplaceLinkedFieldIDs(field.Format, fieldIDsDic);

                // Single quotes are doubled and the literal is N-prefixed so that the Unicode text
                // survives as a T-SQL string. The row is addressed by the field's new ID.
                sql += "UPDATE ABFields SET Format = N'" + field.Format.Replace("'", "''") + "' WHERE FieldID = " + fieldIDsDic[field.FieldID] + "\r\n";
            }
            Log.GetLog().Debug("Exiting GetUpdateFormatSql for fieldID: " + field.FieldID + " (new value: " + fieldIDsDic[field.FieldID] + ")");
            return sql;
        }

        /// <summary>
        /// Rewrites the comma-separated ID list that follows the text LinkFieldsLed":" (a JSON key
        /// with a string value). Numeric IDs are mapped through fieldIDsDic or kept when unmapped,
        /// while entries that fail to parse are dropped from the list. A format without the key is
        /// returned as is.
        /// </summary>
        private string ReplaceLinkedFieldIDs(string format, Dictionary<long, long> fieldIDsDic)
        {
            Log.GetLog().DebugFormat("Entering ReplaceLinkedFieldIDs, format: {0}", format);

            if (format.Contains("LinkFieldsLed\":\""))
            {
                string newFormat = "";
                // Only parts[0] and parts[1] are used further on, so when the key appears more
                // than once, the text from its second occurrence onward is not copied into the
                // result.
                List<string> parts = format.Split(new string[] { "LinkFieldsLed\":\"" }, StringSplitOptions.None).ToList();
                if (parts.Count > 1)
                {
                    Log.GetLog().DebugFormat("format {0} has LinkFieldsLed values", format);

                    newFormat = parts[0];
                    string suffix = parts[1];
                    // Splitting the rest at every double quote puts the ID list in innerParts[0].
                    // Split always returns at least one element, so the Count check that follows
                    // always passes.
                    List<string> innerParts = suffix.Split(new string[] { "\"" }, StringSplitOptions.None).ToList();
                    if (innerParts.Count > 0)
                    {
                        Log.GetLog().DebugFormat("found LinkFieldsLed\":\"{0}\" in format {1}", innerParts[0], format);

                        // An empty list, as in LinkFieldsLed":"", yields one empty string that
                        // fails TryParse, and the rebuilt value stays "".
                        List<string> fieldIDs = innerParts[0].Split(new string[] { "," }, StringSplitOptions.None).ToList();
                        List<long> newFieldIDs = new List<long>();

                        foreach (string fieldIDStr in fieldIDs)
                        {
                            long fieldID;
                            if (long.TryParse(fieldIDStr, out fieldID))
                            {
                                if (fieldIDsDic.ContainsKey(fieldID))
                                {
                                    long newValue = fieldIDsDic[fieldID];
                                    Log.GetLog().DebugFormat("replacing fieldID: {0} with: {1} in format {2}", fieldID, newValue, format);

                                    newFieldIDs.Add(newValue);
                                }
                                else
                                {
                                    Log.GetLog().DebugFormat("fieldID: {0} doesn't exist in fieldIDsDic, skipping changing format {1}", fieldID, format);
                                    newFieldIDs.Add(fieldID);
                                }
                            }
                            else
                            {
                                Log.GetLog().DebugFormat("fieldID: {0} in format {1} is not a number", fieldIDStr, format);
                            }
                        }

                        // Rebuilds the key and the quoted, remapped list after the prefix.
                        newFormat += @"LinkFieldsLed"":""" + string.Join(",", newFieldIDs) + @"""";
                    }

                    // Re-adds everything after the list's closing quote by joining the remaining
                    // pieces with quotes again. For {"a":1,"LinkFieldsLed":"5,6","b":"x"} with
                    // 5→7, parts[0] is {"a":1," and the pieces after "5,6" are , b : x }, giving
                    // {"a":1,"LinkFieldsLed":"7,6","b":"x"}.
                    if (innerParts.Count > 1)
                    {
                        innerParts.RemoveAt(0);
                        newFormat += string.Join(@"""", innerParts);
                        Log.GetLog().DebugFormat("new format after adding suffix: {0}", newFormat);
                    }
                    format = newFormat;
                }
            }

            Log.GetLog().DebugFormat("Exiting ReplaceLinkedFieldIDs, new format: {0}", format);
            return format;
        }

        /// <summary>
        /// Returns one UPDATE statement for the remapped Formula of a template field, or an empty
        /// string when Formula is empty. Precondition: templateField.FieldID must be a key of
        /// fieldIDsDic and templateField.TemplateID a key of templatesDic, since the entry log
        /// already indexes both and would throw otherwise.
        /// </summary>
        private string GetUpdateFormulaSql(ABTemplateField templateField, Dictionary<long, long> templatesDic, Dictionary<long, long> fieldIDsDic)
        {
            string sql = "";
            Log.GetLog().Debug("Entering GetUpdateFormulaSql for fieldID: " + templateField.FieldID + " (new value: " + fieldIDsDic[templateField.FieldID] + ") and templateID: " + templateField.TemplateID + " (new value: " + templatesDic[templateField.TemplateID] + ")");
            if (!string.IsNullOrEmpty(templateField.Formula))
            {
                Log.GetLog().Debug("field " + templateField.FieldID + " (new value: " + fieldIDsDic[templateField.FieldID] + ") has formula: " + templateField.Formula + ", fetching IDs");
                Log.GetLog().Debug("getting abc values from formula in field " + templateField.FieldID + " (new value: " + fieldIDsDic[templateField.FieldID] + ")");
                // The IDs are scanned on a lowercased copy, so [AB_n], [ab_n] and mixed-case
                // markers are all found.
                List<long> fieldIDsFromFormat = GetFieldIDsFromFormat(templateField.Formula.ToLower(), "[abc_", "]");
                Log.GetLog().Debug("getting ab values from formula in field " + templateField.FieldID + " (new value: " + fieldIDsDic[templateField.FieldID] + ")");
                fieldIDsFromFormat.AddRange(GetFieldIDsFromFormat(templateField.Formula.ToLower(), "[ab_", "]"));
                foreach (long fieldID in fieldIDsFromFormat)
                {
                    if (fieldIDsDic.ContainsKey(fieldID))
                    {
                        long newValue = fieldIDsDic[fieldID];
                        Log.GetLog().Debug("replacing fieldID: " + fieldID + " with: " + newValue + " in formula of field " + templateField.FieldID + " (new value: " + fieldIDsDic[templateField.FieldID] + ")");
                        templateField.Formula = templateField.Formula.ToUpper().Replace("[AB_" + fieldID + "]", "[AB_\u0001" + newValue + "]");
                        templateField.Formula = templateField.Formula.ToUpper().Replace("[ABC_" + fieldID + "]", "[ABC_\u0001" + newValue + "]");
                    }
                    else
                    {
                        Log.GetLog().Debug("fieldID: " + fieldID + " doesn't exist in fieldIDsDic, skipping changing formula of field " + templateField.FieldID + " (new value: " + fieldIDsDic[templateField.FieldID] + ") and template " + templateField.TemplateID + " (new value: " + templatesDic[templateField.TemplateID] + ")");
                    }
                }

                templateField.Formula = templateField.Formula.Replace("_\u0001", "_");
                templateField.Formula = ReplaceABRBookmark(templateField.Formula, fieldIDsDic);
                // ReplaceCountFormula cannot match inside COUNTVALUE( because the character after
                // COUNT there is V rather than an opening bracket, so the two passes touch
                // different calls.
                templateField.Formula = ReplaceCountFormula(templateField.Formula, fieldIDsDic);
                templateField.Formula = ReplaceCountValueFormula(templateField.Formula, fieldIDsDic);

                // Quotes are doubled for the T-SQL literal. The row is addressed by both the new
                // field ID and the new template ID.
                sql += "UPDATE ABTemplateFields SET Formula = N'" + templateField.Formula.Replace("'", "''") + "' WHERE FieldID = " + fieldIDsDic[templateField.FieldID] + " AND TemplateID = " + templatesDic[templateField.TemplateID] + "\r\n";
            }
            Log.GetLog().Debug("Exiting GetUpdateFormulaSql for fieldID: " + templateField.FieldID + " (new value: " + fieldIDsDic[templateField.FieldID] + ") and templateID: " + templateField.TemplateID + " (new value: " + templatesDic[templateField.TemplateID] + ")");
            return sql;
        }

        /// <summary>
        /// Rewrites the arguments of every COUNTVALUE( call in the formula. The first argument is
        /// mapped if numeric, the second is copied unchanged, and later ABR_n arguments have n
        /// mapped. Unmapped or non-numeric values are kept. The result is built from the uppercased
        /// formula, so the output is uppercase whenever the function occurs.
        /// </summary>
        private string ReplaceCountValueFormula(string formula, Dictionary<long, long> fieldIDsDic)
        {
            Log.GetLog().DebugFormat("Entering ReplaceCountValueFormula, formula: {0}", formula);

            try
            {
                if (formula.ToUpper().Contains("COUNTVALUE("))
                {
                    Log.GetLog().DebugFormat("formula: {0} contains count value function", formula);
                    string newFormula = "";
                    // Splitting on the function name means parts[0] is the text before the first
                    // call, and each later part starts right after a "COUNTVALUE(".
                    List<string> formulaCountParts = formula.ToUpper().Split(new string[] { "COUNTVALUE(" }, StringSplitOptions.None).ToList();
                    Log.GetLog().DebugFormat("Number of count value formula appearances in formula {0} is {1}", formula, formulaCountParts.Count - 1);
                    newFormula += formulaCountParts[0];
                    for (int partNum = 1; partNum < formulaCountParts.Count; partNum++)
                    {
                        string formulaPart = formulaCountParts[partNum];
                        Log.GetLog().DebugFormat("Checking sub formula {0} in formula {1}", formulaPart, formula);
                        newFormula += "COUNTVALUE(";

                        bool lastFuncExists = false;
                        // A nested LAST_ call such as LAST_X(...) is copied through its opening
                        // bracket, and only the text between that bracket and the next "(" is
                        // processed as the argument list.
                        if (formulaPart.StartsWith("LAST_"))
                        {
                            Log.GetLog().DebugFormat("sub formula {0} in formula {1} has last function", formulaPart, formula);
                            lastFuncExists = true;
                            List<string> lastFuncConversionParts = formulaPart.Split(new string[] { "(" }, StringSplitOptions.None).ToList();
                            newFormula += lastFuncConversionParts[0] + "(";
                            formulaPart = lastFuncConversionParts[1];
                            Log.GetLog().DebugFormat("sub formula without last function: {0}", formulaPart);
                        }

                        // Piece 0 is the argument list. The later pieces are the text after each
                        // ")", whose brackets are restored in the loop at the end.
                        List<string> formulaClosingBracketParts = formulaPart.Split(new string[] { ")" }, StringSplitOptions.None).ToList();
                        formulaPart = formulaClosingBracketParts[0];
                        Log.GetLog().DebugFormat("sub formula without brackets: {0}", formulaPart);

                        // Empty entries are removed, so "5,,NAME" is read as two arguments and the
                        // stored list loses the empty slot.
                        List<string> formulaInnerParts = formulaPart.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        Log.GetLog().DebugFormat("There are {0} values in sub formula {1}", formulaInnerParts.Count, formulaPart);
                        string separator = "";
                        if (formulaInnerParts.Count > 0)
                        {
                            // The separator stays empty when no argument exists, so an empty call
                            // is rebuilt as "COUNTVALUE()".
                            string part = formulaInnerParts[0];
                            long id;
                            if (long.TryParse(part, out id))
                            {
                                Log.GetLog().DebugFormat("the 1st value {0} in sub formula {1} is numeric", part, formulaPart);
                                if (fieldIDsDic.ContainsKey(id))
                                {
                                    long newValue = fieldIDsDic[id];
                                    Log.GetLog().DebugFormat("the 1st value {0} in sub formula {1} exists in fieldsDic, adding new value {2} to formula", part, formulaPart, newValue);
                                    newFormula += separator + newValue;
                                }
                                else
                                {
                                    Log.GetLog().DebugFormat("the 1st value {0} in sub formula {1} doesn't exists in fieldsDic, adding old value to formula", part, formulaPart);
                                    newFormula += separator + id;
                                }
                            }
                            else
                            {
                                Log.GetLog().DebugFormat("the 1st value {0} in sub formula {1} is not numeric, keeping value", part, formulaPart);
                                newFormula += separator + part;
                            }
                            separator = ",";
                        }

                        Log.GetLog().DebugFormat("new formula after adding 1st value: {0}", newFormula);

                        if (formulaInnerParts.Count > 1)
                        {
                            Log.GetLog().DebugFormat("adding the 2nd value {0} to the formula", formulaInnerParts[1]);
                            //second part is the abrf name, we don't need to check/change it.
                            newFormula += separator + formulaInnerParts[1];
                        }

                        Log.GetLog().DebugFormat("new formula after adding 2nd value: {0}", newFormula);

                        // Arguments from the third onward are rewritten only when they carry the
                        // ABR_ prefix. For "ABR_6" with 6→60 this writes "ABR_60", and a
                        // non-numeric suffix is kept as text.
                        for (int partNum2 = 2; partNum2 < formulaInnerParts.Count; partNum2++)
                        {
                            Log.GetLog().DebugFormat("checking value #{0} in the count value formula {1}", partNum2 + 1, formulaPart);
                            string part = formulaInnerParts[partNum2];
                            Log.GetLog().DebugFormat("Checking if the string {0} is an ABR field", part);
                            if (part.StartsWith("ABR_"))
                            {
                                Log.GetLog().DebugFormat("The string {0} is an ABR field", part);
                                newFormula += separator + "ABR_";
                                string fieldIDStr = part.Substring("ABR_".Length);
                                long fieldID;
                                if (long.TryParse(fieldIDStr, out fieldID))
                                {
                                    Log.GetLog().DebugFormat("The fieldID {0} is numeric", fieldIDStr);
                                    if (fieldIDsDic.ContainsKey(fieldID))
                                    {
                                        Log.GetLog().DebugFormat("The fieldID {0} exists in fieldIDssDic, addinf new value {1} to formula", fieldIDStr, fieldIDsDic[fieldID]);
                                        newFormula += fieldIDsDic[fieldID];
                                    }
                                    else
                                    {
                                        Log.GetLog().DebugFormat("The fieldID {0} doesn't exists in fieldIDssDic, adding old value to formula", fieldIDStr);
                                        newFormula += fieldID;
                                    }
                                }
                                else
                                {
                                    Log.GetLog().DebugFormat("The fieldID {0} is not numeric, adding old value to formula", fieldIDStr);
                                    newFormula += fieldIDStr;
                                }
                            }
                            else
                            {
                                Log.GetLog().DebugFormat("The string {0} is not an ABR field, adding value to formula", part);
                                newFormula += separator + part;
                            }
                        }

                        Log.GetLog().DebugFormat("new formula after adding the rest of the values: {0}", newFormula);

                        // Restores the brackets consumed by the split on ")": one for LAST_ when
                        // present, and one for COUNTVALUE itself.
                        if (lastFuncExists)
                        {
                            newFormula += ")";
                        }
                        newFormula += ")";
                        Log.GetLog().DebugFormat("new formula after adding closing brackets: {0}", newFormula);

                        // The first one or two ")" were already written above, so pieces are
                        // joined with ")" only after that point. For "COUNTVALUE(5,NAME,ABR_6)*2"
                        // with 5→50 and 6→60 the result is "COUNTVALUE(50,NAME,ABR_60)*2". For
                        // "COUNTVALUE(LAST_X(1,N))+2" the pieces "" and "+2" get no extra bracket.
                        if (formulaClosingBracketParts.Count > 1)
                        {
                            for (int partNum3 = 1; partNum3 < formulaClosingBracketParts.Count; partNum3++)
                            {
                                newFormula += (partNum3 > (lastFuncExists ? 2 : 1) ? ")" : "") + formulaClosingBracketParts[partNum3];
                            }
                        }

                        Log.GetLog().DebugFormat("new formula after adding rest of string: {0}", newFormula);
                    }
                    formula = newFormula;
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Error replacing count value function in formula: " + formula, ex);
            }

            Log.GetLog().DebugFormat("Exiting ReplaceCountValueFormula, new formula: {0}", formula);
            return formula;
        }

        /// <summary>
        /// Same rewrite as ReplaceCountValueFormula but for COUNT( calls, and every argument after
        /// the first is checked for the ABR_ prefix, since no name argument is skipped. For
        /// "COUNT(5,ABR_6)" with 5→50 and 6→60 the result is "COUNT(50,ABR_60)". Occurrences of the
        /// function produce an uppercase result.
        /// </summary>
        private string ReplaceCountFormula(string formula, Dictionary<long, long> fieldIDsDic)
        {
            Log.GetLog().DebugFormat("Entering ReplaceCountFormula, formula: {0}", formula);

            try
            {
                if (formula.ToUpper().Contains("COUNT("))
                {
                    Log.GetLog().DebugFormat("formula: {0} contains count function", formula);

                    string newFormula = "";
                    // Splitting the uppercased formula yields the text before the first COUNT(
                    // followed by one part per call.
                    List<string> formulaCountParts = formula.ToUpper().Split(new string[] { "COUNT(" }, StringSplitOptions.None).ToList();
                    Log.GetLog().DebugFormat("Number of count formula appearances in formula {0} is {1}", formula, formulaCountParts.Count - 1);
                    newFormula += formulaCountParts[0];
                    for (int partNum = 1; partNum < formulaCountParts.Count; partNum++)
                    {
                        string formulaPart = formulaCountParts[partNum];
                        Log.GetLog().DebugFormat("Checking sub formula {0} in formula {1}", formulaPart, formula);
                        newFormula += "COUNT(";

                        bool lastFuncExists = false;
                        // A LAST_ wrapper is handled as in ReplaceCountValueFormula: only the text
                        // up to the next "(" is treated as arguments.
                        if (formulaPart.StartsWith("LAST_"))
                        {
                            Log.GetLog().DebugFormat("sub formula {0} in formula {1} has last function", formulaPart, formula);
                            lastFuncExists = true;
                            List<string> lastFuncConversionParts = formulaPart.Split(new string[] { "(" }, StringSplitOptions.None).ToList();
                            newFormula += lastFuncConversionParts[0] + "(";
                            formulaPart = lastFuncConversionParts[1];
                            Log.GetLog().DebugFormat("sub formula without last function: {0}", formulaPart);
                        }

                        List<string> formulaClosingBracketParts = formulaPart.Split(new string[] { ")" }, StringSplitOptions.None).ToList();
                        formulaPart = formulaClosingBracketParts[0];
                        Log.GetLog().DebugFormat("sub formula without brackets: {0}", formulaPart);

                        // Empty entries are dropped here as well, so consecutive commas collapse.
                        List<string> formulaInnerParts = formulaPart.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        Log.GetLog().DebugFormat("There are {0} values in sub formula {1}", formulaInnerParts.Count, formulaPart);
                        string separator = "";
                        if (formulaInnerParts.Count > 0)
                        {
                            string part = formulaInnerParts[0];
                            long id;
                            if (long.TryParse(part, out id))
                            {
                                Log.GetLog().DebugFormat("the 1st value {0} in sub formula {1} is numeric", part, formulaPart);
                                if (fieldIDsDic.ContainsKey(id))
                                {
                                    long newValue = fieldIDsDic[id];
                                    Log.GetLog().DebugFormat("the 1st value {0} in sub formula {1} exists in fieldsDic, adding new value {2} to formula", part, formulaPart, newValue);
                                    newFormula += separator + newValue;
                                }
                                else
                                {
                                    Log.GetLog().DebugFormat("the 1st value {0} in sub formula {1} doesn't exists in fieldsDic, adding old value to formula", part, formulaPart);
                                    newFormula += separator + id;
                                }
                            }
                            else
                            {
                                Log.GetLog().DebugFormat("the 1st value {0} in sub formula {1} is not numeric, keeping value", part, formulaPart);
                                newFormula += separator + part;
                            }
                            separator = ",";
                        }

                        Log.GetLog().DebugFormat("new formula after adding 1st value: {0}", newFormula);

                        // Starts at the second argument. Each argument is either an ABR_ reference
                        // to map or text copied verbatim.
                        for (int partNum2 = 1; partNum2 < formulaInnerParts.Count; partNum2++)
                        {
                            Log.GetLog().DebugFormat("checking value #{0} in the count formula {1}", partNum2 + 1, formulaPart);
                            string part = formulaInnerParts[partNum2];
                            Log.GetLog().DebugFormat("Checking if the string {0} is an ABR field", part);
                            if (part.StartsWith("ABR_"))
                            {
                                Log.GetLog().DebugFormat("The string {0} is an ABR field", part);
                                newFormula += separator + "ABR_";
                                string fieldIDStr = part.Substring("ABR_".Length);
                                long fieldID;
                                if (long.TryParse(fieldIDStr, out fieldID))
                                {
                                    Log.GetLog().DebugFormat("The fieldID {0} is numeric", fieldIDStr);
                                    if (fieldIDsDic.ContainsKey(fieldID))
                                    {
                                        Log.GetLog().DebugFormat("The fieldID {0} exists in fieldIDssDic, addinf new value {1} to formula", fieldIDStr, fieldIDsDic[fieldID]);
                                        newFormula += fieldIDsDic[fieldID];
                                    }
                                    else
                                    {
                                        Log.GetLog().DebugFormat("The fieldID {0} doesn't exists in fieldIDssDic, adding old value to formula", fieldIDStr);
                                        newFormula += fieldID;
                                    }
                                }
                                else
                                {
                                    Log.GetLog().DebugFormat("The fieldID {0} is not numeric, adding old value to formula", fieldIDStr);
                                    newFormula += fieldIDStr;
                                }
                            }
                            else
                            {
                                Log.GetLog().DebugFormat("The string {0} is not an ABR field, adding value to formula", part);
                                newFormula += separator + part;
                            }
                        }

                        Log.GetLog().DebugFormat("new formula after adding the rest of the values: {0}", newFormula);

                        // Writes the closing bracket of LAST_ first and then the bracket of COUNT
                        // itself.
                        if (lastFuncExists)
                        {
                            newFormula += ")";
                        }
                        newFormula += ")";
                        Log.GetLog().DebugFormat("new formula after adding closing brackets: {0}", newFormula);

                        if (formulaClosingBracketParts.Count > 1)
                        {
                            // The bracket-skipping rule matches ReplaceCountValueFormula: no ")"
                            // is inserted before the first piece, or the first two with LAST_,
                            // because those were already written.
                            for (int partNum3 = 1; partNum3 < formulaClosingBracketParts.Count; partNum3++)
                            {
                                newFormula += (partNum3 > (lastFuncExists ? 2 : 1) ? ")" : "") + formulaClosingBracketParts[partNum3];
                            }
                        }

                        Log.GetLog().DebugFormat("new formula after adding rest of string: {0}", newFormula);
                    }
                    formula = newFormula;
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Error replacing count function in formula: " + formula, ex);
            }

            Log.GetLog().DebugFormat("Exiting ReplaceCountFormula, new formula: {0}", formula);
            return formula;
        }
        #endregion
        #endregion
    }
}
