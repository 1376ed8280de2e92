/*
 * Imports template-related rows from JSON files in an extracted folder into the database. Each Add
 * method reads one named file from tempFolder, deserializes it into a list of entities, replaces
 * old template, field and attachment IDs with new ones from caller-supplied dictionaries keyed by
 * old ID, and inserts each row through NPoco. Those dictionaries must be filled before these
 * methods run. In most of these methods an ID with no entry is kept as read. AddCustomTabs instead
 * skips such rows and returns its own old-to-new tab ID map. UpdateFieldsFormula rewrites field
 * references inside formula text, and UpdateTemplateFields batches UPDATE statements into a single
 * Execute call.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using Newtonsoft.Json;
using NPoco;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelraNia.Server.AdminConsole
{
    public partial class SolutionsLogic : SelraNia.Server.Data.Dashboard.BaseModal
    {


        /// <summary>
        /// Inserts one row per entry of TemplateFields.json after remapping its IDs. The
        /// deserialized objects are changed in place before Insert, so TemplateID, FieldID, Extra
        /// and Formula already hold the new values when each row is written.
        /// </summary>
        private void AddTemplateFields(NPoco.Database db
                , string tempFolder
                , Dictionary<long, long> templatesDic
                , Dictionary<long, long> fieldsDic
                , Dictionary<long, long> existingCustomFieldsDic
                , bool ignoreInactive = false
               )
        {
            Log.GetLog().Debug($"Entering AddTemplateFields");
            Log.GetLog().Debug($"Getting template fields json from file: {tempFolder}\\TemplateFields.json");
            // The path is joined with a backslash. A missing file makes File.ReadAllText throw
            // before any row from this method is inserted.
            var templateFieldsJson = File.ReadAllText($"{tempFolder}\\TemplateFields.json");
            Log.GetLog().Debug($"template fields json: {templateFieldsJson}");

            Log.GetLog().Debug($"Parsing template fields");
            var templateFields = JSONHelper.ToObject<List<ABTemplateField>>(templateFieldsJson);

            if (ignoreInactive)
            {
                Log.GetLog().DebugFormat("ignoreInactive is set to true, filtering templateFields. Count before filter: {0}", templateFields.Count);
                // Only entries whose Enabled is true are kept, and the rest are never inserted.
                // Without the flag, disabled entries are imported as well.
                templateFields = templateFields.Where(x => x.Enabled == true).ToList();
                Log.GetLog().DebugFormat("Count after filter: {0}", templateFields.Count);
            }
            foreach (var templateField in templateFields)
            {
                // The dictionary keys are IDs from the exported data. A template with no entry
                // keeps the ID read from the file instead of being skipped.
                if (templatesDic.ContainsKey(templateField.TemplateID))
                {
                    Log.GetLog().Debug($"TemplateID {templateField.TemplateID} exists in templatesDic (new value: {templatesDic[templateField.TemplateID]}), changing before insert");
                    templateField.TemplateID = templatesDic[templateField.TemplateID];
                }
                else
                {
                    Log.GetLog().Debug($"TemplateID {templateField.TemplateID} doesn't exist in templatesDic keeping old value for insert");
                }

                // FieldID uses the same map as Extra and Formula below, so every field reference
                // in one row is translated consistently.
                if (fieldsDic.ContainsKey(templateField.FieldID))
                {
                    Log.GetLog().Debug($"FieldID {templateField.FieldID} exists in fieldsDic (new value: {fieldsDic[templateField.FieldID]}), changing before insert");
                    templateField.FieldID = fieldsDic[templateField.FieldID];
                }
                else
                {
                    Log.GetLog().Debug($"FieldID {templateField.FieldID} doesn't exist in fieldsDic keeping old value for insert");
                }

                // Extra can hold a field reference of the form CF_<id>. For example, "CF_12" with
                // fieldsDic {12→40} becomes "CF_40". "CF_x" fails TryParse and stays unchanged, as
                // does any value without the prefix. StartsWith is case-sensitive here, so "cf_12"
                // is not remapped.
                if (!string.IsNullOrEmpty(templateField.Extra)
                    && (templateField.Extra.StartsWith("CF_")
                        && long.TryParse(templateField.Extra.Substring("CF_".Length), out long extraFieldID)))
                {
                    Log.GetLog().Debug($"FieldID {extraFieldID} found in template field's extra");
                    if (fieldsDic.ContainsKey(extraFieldID))
                    {
                        Log.GetLog().Debug($"ExtraFieldID {extraFieldID} exists in fieldsDic (new value: {fieldsDic[extraFieldID]}), changing before insert");
                        templateField.Extra = $"CF_{fieldsDic[extraFieldID]}";
                    }
                    else
                    {
                        Log.GetLog().Debug($"ExtraFieldID {extraFieldID} doesn't exist in fieldsDic keeping old value for insert");
                    }
                }

                // The formula is rewritten against the same fieldsDic, so references inside it
                // point at the field IDs created by this import. Null or empty formulas are left
                // alone.
                if (!string.IsNullOrEmpty(templateField.Formula))
                {
                    templateField.Formula = this.UpdateFieldsFormula(templateField, fieldsDic);
                }


                Log.GetLog().Debug($"Inserting template field: {{ TemplateID: {templateField.TemplateID}, FieldID: {templateField.FieldID}}} to DB");
                // Each row is inserted on its own. An exception stops the loop, and earlier rows
                // stay written unless the caller's db is inside a transaction.
                db.Insert(templateField);
                Log.GetLog().Debug($"template field: {{ TemplateID: {templateField.TemplateID}, FieldID: {templateField.FieldID}}} was added to DB");

            }

            Log.GetLog().Debug($"Exiting AddTemplateFields");
        }

        /// <summary>
        /// Returns the formula with [AB_n] and [ABC_n] references remapped, then passes it through
        /// the bookmark, count and count-value helpers in that order. Each intermediate result is
        /// also written back to templateField.Formula, so the argument is modified as well as
        /// returned.
        /// </summary>
        private string UpdateFieldsFormula(ABTemplateField templateField, Dictionary<long, long> fieldIDsDic)
        {
            Log.GetLog().DebugFormat("Entering UpdateFieldsFormula field {0} has formula: {1}, fetching IDs", templateField.FieldID, templateField.Formula);

            Log.GetLog().DebugFormat("getting abc values from formula in field {0}", templateField.FieldID);
            // These lookups run on a lowercased copy only to collect IDs for the log lines in the
            // loop below. The loop itself never changes the formula.
            var ids = this.GetFieldIDsFromFormat(templateField.Formula.ToLower(), "[abc_", "]");
            Log.GetLog().DebugFormat("getting ab values from formula in field ", templateField.FieldID);
            ids.AddRange(this.GetFieldIDsFromFormat(templateField.Formula.ToLower(), "[ab_", "]"));

            foreach (var fieldID in ids)
            {

                if (fieldIDsDic.ContainsKey(fieldID))
                {
                    var newFieldID = fieldIDsDic[fieldID];

                    Log.GetLog().Debug($"replacing fieldID: {fieldID} with: {newFieldID} in formula of field {templateField.FieldID}");


                }
                else
                {
                    Log.GetLog().Debug($"fieldID: {fieldID} doesn't exist in fieldIDsDic, skipping changing formula of field {templateField.FieldID} and template {templateField.TemplateID}");
                }

            }

            // Does the actual remapping in one pass. ABC? matches both AB_ and ABC_, IgnoreCase
            // accepts any casing, and group 1 keeps the original prefix text. For example,
            // "[ab_12]+[ABC_7]" with {12→40, 7→9} gives "[ab_40]+[ABC_9]". Each token is replaced
            // once, so a chain such as 12→40 and 40→55 doesn't turn 12 into 55. Digits too large
            // for long fail TryParse, and such tokens stay as they are.
            templateField.Formula = Regex.Replace(templateField.Formula, @"\[(ABC?)_(\d+)\]",
                m => long.TryParse(m.Groups[2].Value, out long oldID) && fieldIDsDic.ContainsKey(oldID)
                    ? $"[{m.Groups[1].Value}_{fieldIDsDic[oldID]}]"
                    : m.Value,
                RegexOptions.IgnoreCase);

            // Each helper receives the previous helper's output. Reordering these calls changes
            // what text each one sees.
            templateField.Formula = this.ReplaceABRBookmark(templateField.Formula, fieldIDsDic);

            templateField.Formula = this.ReplaceCountFormula(templateField.Formula, fieldIDsDic);

            templateField.Formula = this.ReplaceCountValueFormula(templateField.Formula, fieldIDsDic);
            Log.GetLog().DebugFormat("Existing UpdateFieldsFormula newFormula = {0}", templateField.Formula);
            return templateField.Formula;
        }

        /// <summary>
        /// Collects UPDATE statements from GetUpdateFormulaSql for the listed template fields and
        /// runs them as one batch. The dictionary checks use the IDs stored on each item as keys,
        /// so the list must still hold the old, unmapped IDs.
        /// </summary>
        private void UpdateTemplateFields(NPoco.Database db
                , Dictionary<long, long> templatesDic
                , Dictionary<long, long> fieldIDsDic
                , List<ABTemplateField> templateFields
                , Dictionary<long, long> existingCustomFieldsDic)
        {
            Log.GetLog().Debug($"Entering UpdateFields");

            var sql = "";
            foreach (var templateField in templateFields)
            {
                // A field is updated only when it isn't in existingCustomFieldsDic and both its
                // template and field have a new ID. The log line in the else branch is written for
                // any of these three failures.
                if (!existingCustomFieldsDic.ContainsKey(templateField.FieldID)
                        && templatesDic.ContainsKey(templateField.TemplateID)
                        && fieldIDsDic.ContainsKey(templateField.FieldID))
                {
                    // No separator is added between pieces, so the returned strings are joined
                    // exactly as given.
                    sql += this.GetUpdateFormulaSql(templateField, templatesDic, fieldIDsDic);
                }
                else
                {
                    Log.GetLog().Debug($"TemplateField {templateField.FieldID} is already in DB, skipping update");
                }
            }

            // An empty batch skips Execute, so a call with no qualifying fields doesn't touch the
            // database.
            if (!string.IsNullOrEmpty(sql))
            {
                Log.GetLog().Debug($"Running UPDATE on ABTemplateFields, SQL:\r\n{sql}");
                db.Execute(sql);
            }
            else
            {
                Log.GetLog().Debug($"no need to update ABFields");
            }
            Log.GetLog().Debug($"Exiting UpdateFields");
        }

        /// <summary>
        /// Performs the same remap-and-insert pass as AddTemplateFields for
        /// NotificationAttachments.json, on TemplateID and AttachID. Unmapped IDs are inserted
        /// unchanged rather than skipped.
        /// </summary>
        private void AddNotificationAttachments(NPoco.Database db
                        , string tempFolder
                        , Dictionary<long, long> templatesDic
                        , Dictionary<long, long> attachIDsDic)
        {
            Log.GetLog().Debug($"Entering AddNotificationAttachments");
            Log.GetLog().Debug($"Getting notification attachments json from file: {tempFolder}\\NotificationAttachments.json");
            var notificationAttachmentsJson = File.ReadAllText($"{tempFolder}\\NotificationAttachments.json");
            Log.GetLog().Debug($"notification attachments json: {notificationAttachmentsJson}");

            Log.GetLog().Debug($"Parsing notification attachments");
            var notificationAttachments = JSONHelper.ToObject<List<ABNotificationAttachment>>(notificationAttachmentsJson);

            foreach (var notificationAttachment in notificationAttachments)
            {
                if (templatesDic.ContainsKey(notificationAttachment.TemplateID))
                {
                    Log.GetLog().Debug($"TemplateID {notificationAttachment.TemplateID} exists in templatesDic (new value: {templatesDic[notificationAttachment.TemplateID]}), changing before insert");
                    notificationAttachment.TemplateID = templatesDic[notificationAttachment.TemplateID];
                }
                else
                {
                    Log.GetLog().Debug($"TemplateID {notificationAttachment.TemplateID} doesn't exist in templatesDic keeping old value for insert");
                }
                // AttachID is remapped independently of TemplateID. Either one can be translated
                // while the other keeps its file value.
                if (attachIDsDic.ContainsKey(notificationAttachment.AttachID))
                {
                    Log.GetLog().Debug($"AttachID {notificationAttachment.AttachID} exists in attachIDsDic (new value: {attachIDsDic[notificationAttachment.AttachID]}), changing before insert");
                    notificationAttachment.AttachID = attachIDsDic[notificationAttachment.AttachID];
                }
                else
                {
                    Log.GetLog().Debug($"AttachID {notificationAttachment.AttachID} doesn't exist in attachIDsDic keeping old value for insert");
                }
                Log.GetLog().Debug($"Inserting notification attachment: {{ TemplateID: {notificationAttachment.TemplateID}, AttachID: {notificationAttachment.AttachID}}} to DB");
                db.Insert(notificationAttachment);
                Log.GetLog().Debug($"notification attachment: {{ TemplateID: {notificationAttachment.TemplateID}, AttachID: {notificationAttachment.AttachID}}} was added to DB");
            }
            Log.GetLog().Debug($"Exiting AddNotificationAttachments");
        }


        /// <summary>
        /// Applies the remap-and-insert pass to PreviewAttachments.json. TemplateID and AttachID
        /// are looked up in separate maps, and each keeps its file value when it has no entry.
        /// </summary>
        private void AddPreviewAttachments(NPoco.Database db
                        , string tempFolder
                        , Dictionary<long, long> templatesDic
                        , Dictionary<long, long> attachIDsDic)
        {
            Log.GetLog().Debug($"Entering AddPreviewAttachments");
            Log.GetLog().Debug($"Getting preview attachments json from file: {tempFolder}\\PreviewAttachments.json");
            var previewAttachmentsJson = File.ReadAllText($"{tempFolder}\\PreviewAttachments.json");
            Log.GetLog().Debug($"preview attachments json: {previewAttachmentsJson}");

            Log.GetLog().Debug($"Parsing preview attachments");
            var previewAttachments = JSONHelper.ToObject<List<ABPreviewAttachment>>(previewAttachmentsJson);

            foreach (var previewAttachment in previewAttachments)
            {
                if (templatesDic.ContainsKey(previewAttachment.TemplateID))
                {
                    Log.GetLog().Debug($"TemplateID {previewAttachment.TemplateID} exists in templatesDic (new value: {templatesDic[previewAttachment.TemplateID]}), changing before insert");
                    previewAttachment.TemplateID = templatesDic[previewAttachment.TemplateID];
                }
                else
                {
                    Log.GetLog().Debug($"TemplateID {previewAttachment.TemplateID} doesn't exist in templatesDic keeping old value for insert");
                }
                if (attachIDsDic.ContainsKey(previewAttachment.AttachID))
                {
                    Log.GetLog().Debug($"AttachID {previewAttachment.AttachID} exists in attachIDsDic (new value: {attachIDsDic[previewAttachment.AttachID]}), changing before insert");
                    previewAttachment.AttachID = attachIDsDic[previewAttachment.AttachID];
                }
                else
                {
                    Log.GetLog().Debug($"AttachID {previewAttachment.AttachID} doesn't exist in attachIDsDic keeping old value for insert");
                }
                Log.GetLog().Debug($"Inserting preview attachment: {{ TemplateID: {previewAttachment.TemplateID}, AttachID: {previewAttachment.AttachID}}} to DB");
                db.Insert(previewAttachment);
                Log.GetLog().Debug($"preview attachment: {{ TemplateID: {previewAttachment.TemplateID}, AttachID: {previewAttachment.AttachID}}} was added to DB");
            }
            Log.GetLog().Debug($"Exiting AddPreviewAttachments");
        }

        /// <summary>
        /// Inserts rows from CalculatedFieldsRelations.json with the template ID and both field IDs
        /// remapped, and with ownership set to the given principal.
        /// </summary>
        private void AddCalculatedFieldsRelations(NPoco.Database db
                        , string tempFolder
                        , Dictionary<long, long> templatesDic
                        , Dictionary<long, long> fieldsDic
                        , PrincipalItem principal)
        {
            Log.GetLog().Debug($"Entering AddCalculatedFieldsRelations");
            Log.GetLog().Debug($"Getting calc field relations json from file: {tempFolder}\\CalculatedFieldsRelations.json");
            var calcFieldsRelationsJson = File.ReadAllText($"{tempFolder}\\CalculatedFieldsRelations.json");
            Log.GetLog().Debug($"calc field relations json: {calcFieldsRelationsJson}");

            Log.GetLog().Debug($"Parsing calc field relations");
            var calcFieldsRelationsList = JSONHelper.ToObject<List<ABCalculatedFieldsRelation>>(calcFieldsRelationsJson);

            foreach (var calcFieldsRelation in calcFieldsRelationsList)
            {
                // These IDs are nullable. A null value, or a value of zero or below, skips the
                // lookup and is inserted as read. For example, AffectedField 0 stays 0, while
                // AffectedField 12 goes through GetNewFieldID.
                if (calcFieldsRelation.TemplateID != null && calcFieldsRelation.TemplateID > 0)
                {

                    Log.GetLog().DebugFormat("Replacing calc field relation TemplateID: {0}", calcFieldsRelation.TemplateID);
                    calcFieldsRelation.TemplateID = this.GetNewTemplateID((long)calcFieldsRelation.TemplateID, templatesDic);
                }
                if (calcFieldsRelation.AffectedField != null && calcFieldsRelation.AffectedField > 0)
                {

                    Log.GetLog().DebugFormat("Replacing calc field relation AffectedFieldID: {0}", calcFieldsRelation.AffectedField);
                    calcFieldsRelation.AffectedField = this.GetNewFieldID((long)calcFieldsRelation.AffectedField, fieldsDic);
                }
                if (calcFieldsRelation.AffectingField != null && calcFieldsRelation.AffectingField > 0)
                {

                    Log.GetLog().DebugFormat("Replacing calc field relation AffectingFieldID: {0}", calcFieldsRelation.AffectingField);
                    calcFieldsRelation.AffectingField = this.GetNewFieldID((long)calcFieldsRelation.AffectingField, fieldsDic);
                }



                Log.GetLog().DebugFormat("Replacing calc field relation principal and delegate to: {0}", principal.PrincipalID);
                // Principal and delegate are both set to the importing principal, overriding
                // whatever the file held.
                calcFieldsRelation.PrincipalID = principal.PrincipalID;
                calcFieldsRelation.DelegateID = principal.PrincipalID;

                // A fresh object is built, so only the listed properties reach Insert. Any other
                // value read from the JSON stays at its default. Date records the import time in
                // server local time.
                var calcFieldsRelationToInsert = new ABCalculatedFieldsRelation()
                {
                    AffectedField = calcFieldsRelation.AffectedField,
                    AffectingField = calcFieldsRelation.AffectingField,
                    DelegateID = calcFieldsRelation.DelegateID,
                    PrincipalID = calcFieldsRelation.PrincipalID,
                    TemplateID = calcFieldsRelation.TemplateID,
                    Date = DateTime.Now,
                    Relation = calcFieldsRelation.Relation
                };

                db.Insert(calcFieldsRelationToInsert);
                Log.GetLog().Debug($"calcFieldRelation: {{ TemplateID: {calcFieldsRelationToInsert.TemplateID}, AffectedField: {calcFieldsRelationToInsert.AffectedField}, AffectingField: {calcFieldsRelationToInsert.AffectingField}}} was added to DB");
            }
            Log.GetLog().Debug($"Exiting AddCalculatedFieldsRelations");

        }

        /// <summary>
        /// Inserts custom tabs whose template was remapped and returns a map from each tab's old
        /// TabID to its new ID. Unlike the other Add methods, a tab whose template has no entry is
        /// skipped entirely and gets no entry in the result. An empty list in the file gives an
        /// empty map.
        /// </summary>
        private Dictionary<long, long> AddCustomTabs(NPoco.Database db
                , string tempFolder
                , Dictionary<long, long> templatesDic)
        {
            Log.GetLog().Debug($"Entering AddCustomTabs");
            var result = new Dictionary<long, long>();
            Log.GetLog().Debug($"Getting custom tabs json from file: {tempFolder}\\CustomTabs.json");
            var customTabsJson = File.ReadAllText($"{tempFolder}\\CustomTabs.json");
            Log.GetLog().Debug($"custom tabs json: {customTabsJson}");

            Log.GetLog().Debug($"Parsing custom tabs");
            var customTabs = JSONHelper.ToObject<List<ABCustomTab>>(customTabsJson);

            foreach (var customTab in customTabs)
            {
                if (templatesDic.ContainsKey(customTab.TemplateID))
                {
                    Log.GetLog().Debug($"TemplateID {customTab.TemplateID} exists in templatesDic (new value: {templatesDic[customTab.TemplateID]}), changing before insert");
                    customTab.TemplateID = templatesDic[customTab.TemplateID];
                    Log.GetLog().Debug($"Inserting custom tab: {{ TemplateID: {customTab.TemplateID}, Name: {customTab.Name}}} to DB");
                    var oldTabID = customTab.TabID;

                    // TabID is not copied into the new object; the new ID comes back from Insert
                    // instead.
                    var customTabToInsert = new ABCustomTab()
                    {
                        Active = customTab.Active,
                        Lang = customTab.Lang,
                        Name = customTab.Name,
                        SortOrder = customTab.SortOrder,
                        SystemTabID = customTab.SystemTabID,
                        TemplateID = customTab.TemplateID
                    };
                    // Insert returns the new key as object. It is unboxed as decimal first because
                    // unboxing needs the exact boxed type, so a boxed value of any other type
                    // throws InvalidCastException here.
                    var customTabID = (long)(decimal)db.Insert(customTabToInsert);
                    // If the file holds two tabs with the same TabID, Add throws ArgumentException
                    // after both have already been inserted.
                    result.Add(oldTabID, customTabID);
                    Log.GetLog().Debug($"custom tab: {{ TabID: {oldTabID}, TemplateID: {customTabToInsert.TemplateID}, Name: {customTabToInsert.Name}}} was added to DB");
                }
                else
                {
                    Log.GetLog().Debug($"TemplateID {customTab.TemplateID} doesn't exist in templatesDic not insert");
                }
            }

            Log.GetLog().Debug($"Exiting AddCustomTabs");
            return result;

        }

        /// <summary>
        /// Applies the same remap-and-insert pass to TemplateAttachments.json, translating
        /// TemplateID and AttachID separately. Rows with unmapped IDs are still inserted with the
        /// values from the file.
        /// </summary>
        private void AddTemplateAttachments(NPoco.Database db
                        , string tempFolder
                        , Dictionary<long, long> templatesDic
                        , Dictionary<long, long> attachIDsDic)
        {
            Log.GetLog().Debug($"Entering AddTemplateAttachments");
            Log.GetLog().Debug($"Getting template attachments json from file: {tempFolder}\\TemplateAttachments.json");
            var templateAttachmentsJson = File.ReadAllText($"{tempFolder}\\TemplateAttachments.json");
            Log.GetLog().Debug($"template attachments json: {templateAttachmentsJson}");

            Log.GetLog().Debug($"Parsing template attachments");
            var templateAttachments = JSONHelper.ToObject<List<ABTemplateAttachment>>(templateAttachmentsJson);

            foreach (var templateAttachment in templateAttachments)
            {
                if (templatesDic.ContainsKey(templateAttachment.TemplateID))
                {
                    Log.GetLog().Debug($"TemplateID {templateAttachment.TemplateID} exists in templatesDic (new value: {templatesDic[templateAttachment.TemplateID]}), changing before insert");
                    templateAttachment.TemplateID = templatesDic[templateAttachment.TemplateID];
                }
                else
                {
                    Log.GetLog().Debug($"TemplateID {templateAttachment.TemplateID} doesn't exist in templatesDic keeping old value for insert");
                }
                if (attachIDsDic.ContainsKey(templateAttachment.AttachID))
                {
                    Log.GetLog().Debug($"AttachID {templateAttachment.AttachID} exists in attachIDsDic (new value: {attachIDsDic[templateAttachment.AttachID]}), changing before insert");
                    templateAttachment.AttachID = attachIDsDic[templateAttachment.AttachID];
                }
                else
                {
                    Log.GetLog().Debug($"AttachID {templateAttachment.AttachID} doesn't exist in attachIDsDic keeping old value for insert");
                }
                Log.GetLog().Debug($"Inserting template attachment: {{ TemplateID: {templateAttachment.TemplateID}, AttachID: {templateAttachment.AttachID}}} to DB");
                db.Insert(templateAttachment);
                Log.GetLog().Debug($"template attachment: {{ TemplateID: {templateAttachment.TemplateID}, AttachID: {templateAttachment.AttachID}}} was added to DB");
            }
            Log.GetLog().Debug($"Exiting AddTemplateAttachments");
        }


    }
}
