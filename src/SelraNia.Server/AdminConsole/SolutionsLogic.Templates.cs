/*
 * Copies templates from a Templates.json file in a folder into the database, rewriting every
 * stored field, lookup-value and template reference from old IDs to new ones. AddTemplates first
 * resets each template's ownership and remaps its field and lookup-value references through
 * fieldsDic and lookupValuesDic, which the caller must already have filled. It then inserts the
 * template along with a right row and a favorite row, and records the old-to-new template ID in
 * templateIDsDic. UpdateTemplates runs only after every template is inserted, because
 * ApprovalProcess, AutoInsertion, Rules and Workflow can point at other templates in the same
 * file. It gathers its changes into one SQL batch. ReplaceLookupValues is the shared helper that
 * maps lists of lookup-value IDs held as strings.
 */
namespace SelraNia.Server.AdminConsole
{
    using SelraNia.Common;
    using SelraNia.Common.Logging;
    using SelraNia.Common.Types;
    using SelraNia.Server.Calculations;
    using SelraNia.Server.Data.Dashboard;
    using SelraNia.Shared.Web.Common.Entities;
    using SelraNia.Shared.Web.Common.Entities.Base;
    using SelraNia.Shared.Web.Common.Entities.Templates;
    using SelraNia.Shared.Web.Common.Entities.TopSql;
    using SelraNia.Shared.Web.Common.Helpers;
    using NetSqlAzMan;
    using NetSqlAzMan.Cache;
    using NetSqlAzMan.Interfaces;
    using NPoco;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using Rule = SelraNia.Shared.Web.Common.Entities.Views.Rule;

    public partial class SolutionsLogic : BaseModal
    {
        /// <summary>
        /// Imports every template in tempFolder\Templates.json and returns a map of old TemplateID
        /// to new TemplateID. fieldsDic and lookupValuesDic map old field and lookup-value IDs to
        /// new ones; an ID with no entry is kept as it is. When ignoreInactive is true, disabled
        /// templates are skipped, have no entry in the returned map, and so are never remapped by
        /// later references.
        /// </summary>
        private Dictionary<long, long> AddTemplates(Database db, PrincipalItem principal, string tempFolder, Dictionary<long, long> fieldsDic,
            Dictionary<long, long> lookupValuesDic, bool ignoreInactive = false)
        {
            Log.GetLog().Debug("Entering AddTemplates");
            Log.GetLog().Debug("Getting templates json from file: " + tempFolder + "\\Templates.json");
            // The path is built with a backslash separator and the whole file is read at once; a
            // missing or unreadable file throws here, before anything is written to the database.
            string templatesStr = File.ReadAllText(tempFolder + "\\Templates.json");
            Log.GetLog().Debug("templates json: " + templatesStr);
            Log.GetLog().Debug("Parsing templates");
            List<ABTemplate> templates = JSONHelper.ToObject<List<ABTemplate>>(templatesStr);
            if (ignoreInactive)
            {
                Log.GetLog().DebugFormat("ignoreInactive is set to true, filtering templates. Count before filter: {0}", templates.Count);
                // Keeps only templates whose Disabled flag is false. The count is logged before
                // and after so the number dropped can be seen.
                templates = templates.Where(x => x.Disabled == false).ToList();
                Log.GetLog().DebugFormat("Count after filter: {0}", templates.Count);
            }
            // Filled in insertion order and later passed to UpdateTemplates. A duplicate old
            // TemplateID in the JSON makes Add throw ArgumentException.
            Dictionary<long, long> templateIDsDic = new Dictionary<long, long>();
            foreach (var template in templates)
            {
                // The imported template is treated as newly created by the importing principal.
                // The timestamp is zeroed, creator and owner are replaced, and task recipients are
                // cleared, so no value from the source system carries over.
                template.TStamp = 0;
                template.CreatedOn = DateTime.Now;
                template.CreatedBy = principal.PrincipalID;
                template.OwnerID = principal.PrincipalID;
                template.TaskTo = null;
                template.TaskCC = null;
                // A null or non-positive SubItemsFieldID is left untouched. A positive one is
                // swapped for its new ID only when fieldsDic has it, so an unmapped ID passes
                // through unchanged.
                if (template.SubItemsFieldID != null && template.SubItemsFieldID > 0)
                {
                    Log.GetLog().Debug("Template: " + template.TemplateID + " has a positive value in SubItemsFieldID column, checking fieldsDic");
                    if (fieldsDic.ContainsKey((long)template.SubItemsFieldID))
                    {
                        Log.GetLog().Debug("Template: " + template.TemplateID + " SubItemsFieldID: " + template.SubItemsFieldID + " exists in fieldsDic, changing before insert");
                        template.SubItemsFieldID = fieldsDic[(long)template.SubItemsFieldID];
                    }
                    else
                    {
                        Log.GetLog().Debug("Template: " + template.TemplateID + " SubItemsFieldID: " + template.SubItemsFieldID + " doesn't exist in fieldsDic, keeping original value");
                    }
                }
                // Same rule as SubItemsFieldID: RecurrenceSubTypeID is looked up in fieldsDic, not
                // in a separate dictionary.
                if (template.RecurrenceSubTypeID != null && template.RecurrenceSubTypeID > 0)
                {
                    Log.GetLog().Debug("Template: " + template.TemplateID + " has a positive value in RecurrenceSubTypeID column, checking fieldsDic");
                    if (fieldsDic.ContainsKey((long)template.RecurrenceSubTypeID))
                    {
                        Log.GetLog().Debug("Template: " + template.TemplateID + " RecurrenceSubTypeID: " + template.RecurrenceSubTypeID + " exists in fieldsDic, changing before insert");
                        template.RecurrenceSubTypeID = fieldsDic[(long)template.RecurrenceSubTypeID];
                    }
                    else
                    {
                        Log.GetLog().Debug("Template: " + template.TemplateID + " RecurrenceSubTypeID: " + template.RecurrenceSubTypeID + " doesn't exist in fieldsDic, keeping original value");
                    }
                }
                // AllowModifyDate holds JSON. It is rewritten only when Allow is true, Field is
                // positive and Field is in fieldsDic. In every other case the stored string stays
                // exactly as read.
                if (!string.IsNullOrEmpty(template.AllowModifyDate))
                {
                    try
                    {
                        // A parse failure, or a null Values list hit by the loop below, is caught
                        // at the end of this block. Because the string is only reassigned after
                        // the loop, the template then keeps its original AllowModifyDate text.
                        var allowModifyDate = JSONHelper.ToObject<AllowModifyDates>(template.AllowModifyDate);
                        if (allowModifyDate.Allow && allowModifyDate.Field > 0)
                        {
                            Log.GetLog().Debug("Template: " + template.TemplateID + " has a positive value in AllowModifyDate.Field, checking fieldsDic");
                            if (fieldsDic.ContainsKey(allowModifyDate.Field))
                            {
                                Log.GetLog().Debug("Template: " + template.TemplateID + " AllowModifyDate.Field: " + allowModifyDate.Field + " exists in fieldsDic, changing before insert");
                                allowModifyDate.Field = fieldsDic[allowModifyDate.Field];

                                // Builds a new list in the same order: each value found in
                                // lookupValuesDic is replaced and any other value is copied. For
                                // example, Values [4, 8] with lookupValuesDic {4:40} becomes [40,
                                // 8].
                                var values = new List<long>();
                                Log.GetLog().Debug("checking AllowModifyDate.Values in lookupValuesDic for Template: " + template.TemplateID);
                                foreach (var v in allowModifyDate.Values)
                                {
                                    if (lookupValuesDic.ContainsKey(v))
                                    {
                                        Log.GetLog().Debug("Template: " + template.TemplateID + " AllowModifyDate.Value: " + v + " exists in lookupValuesDic, changing before insert");
                                        values.Add(lookupValuesDic[v]);
                                    }
                                    else
                                    {
                                        Log.GetLog().Debug("Template: " + template.TemplateID + " AllowModifyDate.Value: " + v + " doesn't exist in fieldsDic, keeping original value");
                                        values.Add(v);
                                    }
                                }
                                allowModifyDate.Values = values;
                                // The updated object is serialized back so that the remapped field
                                // and values are what gets inserted.
                                template.AllowModifyDate = JSONHelper.ToJSONReadOnly(allowModifyDate);
                            }
                            else
                            {
                                Log.GetLog().Debug("Template: " + template.TemplateID + " AllowModifyDate.Field: " + allowModifyDate.Field + " doesn't exist in fieldsDic, keeping original value");
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.GetLog().Debug("Error parsing AllowModifyDate for template: " + template.TemplateID, exc);
                    }

                }
                // SplitBookmark is a bracketed, underscore-separated list in which numeric parts
                // are field IDs; the string is rebuilt with mapped IDs. Any failure is caught and
                // logged, and the original value is kept.
                if (!string.IsNullOrEmpty(template.SplitBookmark))
                {
                    try
                    {
                        string newBookmark = "[";
                        string sep = "";
                        Log.GetLog().DebugFormat("Template: {0} has a value in SplitBookmark: {1}", template.TemplateID, template.SplitBookmark);
                        // All brackets are stripped wherever they occur, and empty parts are
                        // dropped. For example, "[12_abc_34]" with fieldsDic {12:500} becomes
                        // "[500_abc_34]". "[12__34]" loses its empty part and becomes "[12_34]",
                        // and "[]" has no parts and stays "[]".
                        var parts = template.SplitBookmark.Replace("[", "").Replace("]", "").Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        foreach (var bookmarkPart in parts)
                        {
                            // Only parts that parse as a long are looked up in fieldsDic. Text
                            // parts are copied unchanged.
                            if (long.TryParse(bookmarkPart, out long fieldId))
                            {
                                Log.GetLog().DebugFormat("Bookmark part: {0} for template: {1} is a number, checking fieldsDic", bookmarkPart, template.TemplateID);
                                if (fieldsDic.ContainsKey(fieldId))
                                {
                                    Log.GetLog().DebugFormat("Bookmark part: {0} for template: {1} exists in fieldsDic, new value: {2} changing before insert", fieldId, template.TemplateID,
                                        fieldsDic[fieldId]);
                                    newBookmark += sep + fieldsDic[fieldId];
                                }
                                else
                                {
                                    Log.GetLog().DebugFormat("Bookmark part: {0} for template: {1} doesn't exists in fieldsDic, keeping original value", fieldId, template.TemplateID);
                                    newBookmark += sep + fieldId;
                                }
                            }
                            else
                            {
                                Log.GetLog().DebugFormat("Bookmark part: {0} for template: {1} is not a number, keeping value", bookmarkPart, template.TemplateID);
                                newBookmark += sep + bookmarkPart;
                            }
                            // The separator is empty before the first part and "_" after it, so
                            // the result never starts with an underscore.
                            sep = "_";
                        }
                        newBookmark += "]";

                        template.SplitBookmark = newBookmark;
                    }
                    catch (Exception exc)
                    {
                        Log.GetLog().Debug("Error parsing SplitBookmark for template: " + template.TemplateID, exc);
                    }
                }
                Log.GetLog().Debug("Getting new template name for template: " + template.Name);
                // The name returned by GetNewTemplateName for this owner replaces the imported
                // name before the insert.
                template.Name = GetNewTemplateName(db, template.Name, template.OwnerID, 0);
                Log.GetLog().Debug("New template name for template: " + template.TemplateID + " is " + template.Name);
                Log.GetLog().Debug("Inserting template: " + template.TemplateID + " to DB");
                long oldID = template.TemplateID;
                // The key returned by Insert is unboxed as decimal and then converted to long. A
                // boxed value of any other type would throw InvalidCastException.
                long newID = (long)(decimal)db.Insert(template);
                Log.GetLog().Debug("template " + oldID + " was added to DB, new TemplateID: " + newID);
                templateIDsDic.Add(oldID, newID);

                // Gives the importing principal a right row with AccessRight 1 on the new
                // template, then marks the template as that principal's favorite. Both rows use
                // the new ID.
                var ar = new ABTemplateRight { TemplateID = newID, PrincipalID = principal.PrincipalID, AccessRight = 1 };
                Log.GetLog().Debug("Adding template right for templateID: " + ar.TemplateID + " and principalID: " + ar.PrincipalID);
                db.Insert(ar);
                var fav = new ABTemplateFavorite { PrincipalID = principal.PrincipalID, TemplateID = newID };
                Log.GetLog().Debug("Adding template favorite for templateID: " + fav.TemplateID + " and principalID: " + fav.PrincipalID);
                db.Insert(fav);
                // Restores the old ID on the in-memory object, since the insert may have changed
                // that property. UpdateTemplates looks up templateIDsDic[template.TemplateID] to
                // find each row to update, so this property must hold the old ID.
                template.TemplateID = oldID;
            }
            Log.GetLog().Debug("Finished adding all templates to DB, iterating on templates again to update values:(ApprovalProcess, AutoInsertion, Rules)");
            // This second pass needs the complete old-to-new map. A reference may point to a
            // template that appears later in the list, so it cannot be resolved while inserting.
            UpdateTemplates(db, templateIDsDic, templates, fieldsDic, lookupValuesDic);
            Log.GetLog().Debug("Exiting AddTemplates, templateIDsDic: [" + string.Join(",", templateIDsDic.Keys.Select(k => "{" + k + ":" + templateIDsDic[k] + "}")) + "]");
            return templateIDsDic;
        }

        /// <summary>
        /// Rewrites the cross-template references of the templates just inserted. Each template's
        /// ApprovalProcess, AutoInsertion, Rules and Workflow JSON is parsed, remapped through the
        /// three dictionaries, and turned into an UPDATE aimed at the template's new ID. Each
        /// section has its own try block, so a bad section is logged and skipped while the
        /// template's other sections are still processed.
        /// </summary>
        private void UpdateTemplates(Database db, Dictionary<long, long> templateIDsDic, List<ABTemplate> templates, Dictionary<long, long> fieldsDic,
            Dictionary<long, long> lookupValuesDic)
        {
            Log.GetLog().Debug("Entering UpdateTemplates");
            // Statements are appended here, separated by CRLF, and sent to the database in one
            // Execute at the end. No SQL runs if nothing changed.
            var updateTemplateCommands = "";
            foreach (var template in templates)
            {
                if (!string.IsNullOrEmpty(template.ApprovalProcess))
                {
                    try
                    {
                        var ap = JSONHelper.ToObject<ApprovalProcess>(template.ApprovalProcess);
                        // Only an allowed approval process is remapped. Its sub-task template goes
                        // through templateIDsDic and its date field through fieldsDic.
                        if (ap.ApprovalProcessAllowed)
                        {
                            // An UPDATE is emitted when at least one of the two IDs was found. An
                            // unmapped one keeps its old value inside the rewritten JSON.
                            var updated = false;
                            Log.GetLog().Debug("Approval process for template " + template.TemplateID + " is allowed, changing sub template");
                            if (templateIDsDic.ContainsKey(ap.ApprovalSubTaskID))
                            {
                                Log.GetLog().Debug("Approval process sub task id " + ap.ApprovalSubTaskID + " exists in templateIDsDic, new value: " + templateIDsDic[ap.ApprovalSubTaskID]);
                                ap.ApprovalSubTaskID = templateIDsDic[ap.ApprovalSubTaskID];
                                updated = true;
                            }
                            else
                            {
                                Log.GetLog().Debug("Approval process sub task id " + ap.ApprovalSubTaskID + " doesn't exist in templateIDsDic, skipping update");
                            }

                            if (fieldsDic.ContainsKey(ap.ApprovalDateFieldID))
                            {
                                Log.GetLog().Debug("Approval process date field id " + ap.ApprovalDateFieldID + " exists in fieldsDic, new value: " + fieldsDic[ap.ApprovalDateFieldID]);
                                ap.ApprovalDateFieldID = fieldsDic[ap.ApprovalDateFieldID];
                                updated = true;
                            }
                            else
                            {
                                Log.GetLog().Debug("Approval process sub task id " + ap.ApprovalSubTaskID + " doesn't exist in templateIDsDic, skipping update");
                            }

                            if (updated)
                            {
                                var jsonAp = JSONHelper.ToJSONReadOnly(ap);
                                // Single quotes are doubled so the JSON can sit inside an N'...'
                                // literal. The row is addressed by the new ID, found from the old
                                // TemplateID that AddTemplates restored.
                                updateTemplateCommands += "UPDATE ABTemplates SET ApprovalProcess = N'" + jsonAp.Replace("'", "''") + "' WHERE TemplateID = " + templateIDsDic[template.TemplateID] + "\r\n";
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.GetLog().Debug("Error parsing approval process for template: " + template.TemplateID, exc);
                    }
                }
                if (!string.IsNullOrEmpty(template.AutoInsertion))
                {
                    try
                    {
                        var ai = JSONHelper.ToObject<AutoInsertion>(template.AutoInsertion);
                        // AutoInsertion points at one template; the statement is written only when
                        // that template was imported in this run.
                        if (ai.Allowed)
                        {
                            Log.GetLog().Debug("Auto insertion for template " + template.TemplateID + " is allowed, changing sub template");
                            if (templateIDsDic.ContainsKey(ai.TemplateID))
                            {
                                Log.GetLog().Debug("Auto insertion template id " + ai.TemplateID + " exists in templateIDsDic, new value: " + templateIDsDic[ai.TemplateID]);
                                ai.TemplateID = templateIDsDic[ai.TemplateID];
                                var jsonAi = JSONHelper.ToJSONReadOnly(ai);
                                updateTemplateCommands += "UPDATE ABTemplates SET AutoInsertion = N'" + jsonAi.Replace("'", "''") + "' WHERE TemplateID = " + templateIDsDic[template.TemplateID] + "\r\n";
                            }
                            else
                            {
                                Log.GetLog().Debug("Auto insertion template id " + ai.TemplateID + " doesn't exist in templateIDsDic, skipping update");
                            }

                        }
                    }
                    catch (Exception exc)
                    {
                        Log.GetLog().Debug("Error parsing approval process for template: " + template.TemplateID, exc);
                    }
                }
                // An empty rules array is skipped without parsing.
                if (!string.IsNullOrEmpty(template.Rules) && template.Rules != "[]")
                {
                    try
                    {
                        Log.GetLog().Debug("Template " + template.TemplateID + " has rules, parsing and changing templates and fields");
                        List<Rule> rules = JSONHelper.ToObject<List<Rule>>(template.Rules);
                        var update = false;
                        foreach (var r in rules)
                        {
                            // The cast is used for log text; the CalculateField test below
                            // compares the raw RuleID.
                            var ruleType = (RulesEnum)r.RuleID;
                            // A numeric AffectedField is treated as a field ID. Non-numeric
                            // values, and IDs missing from fieldsDic, are left untouched.
                            if (!string.IsNullOrEmpty(r.AffectedField) && long.TryParse(r.AffectedField, out long affectedFieldId))
                            {
                                Log.GetLog().Debug("The rule " + ruleType + " in template " + template.TemplateID + " has a custom field (" + affectedFieldId + ")" +
                                    " in \"Affected field\" checking fields dic");
                                if (fieldsDic.ContainsKey(affectedFieldId))
                                {
                                    Log.GetLog().Debug("The affected field " + affectedFieldId + " exists in fieldsDic, new Value: " + fieldsDic[affectedFieldId]);
                                    r.AffectedField = fieldsDic[affectedFieldId].ToString();
                                    update = true;

                                    // For CalculateField rules, the rule's values hold
                                    // lookup-value IDs when the target field is a lookup or
                                    // multi-lookup. The field is read from db using its new ID, so
                                    // fields must already be imported before templates.
                                    if (r.RuleID == (long)RulesEnum.CalculateField)
                                    {
                                        var field = TemplateModal.Modal.GetField(fieldsDic[affectedFieldId], db);
                                        if (field != null && field.FieldID > 0 && (field.DataType == (int)FieldTypes.Lookup || field.DataType == (int)FieldTypes.MultiLookup))
                                        {
                                            Log.GetLog().Debug("The field: " + r.AffectedField + " is a lookup or multilookup field, checking values");
                                            if (r.Values != null && r.Values.Count > 0)
                                            {
                                                r.Values = ReplaceLookupValues(lookupValuesDic, r.Values);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    Log.GetLog().Debug("The affected field " + affectedFieldId + " dosn't exist in fieldsDic");
                                }
                            }


                            // Field is either a numeric field ID or the special name
                            // "TemplateName". For a numeric field that maps and is a lookup type,
                            // Values are passed through ReplaceLookupValues.
                            if (!string.IsNullOrEmpty(r.Field))
                            {
                                if (long.TryParse(r.Field, out long fieldId))
                                {
                                    Log.GetLog().Debug("The rule " + ruleType + " in template " + template.TemplateID + " has a custom field (" + fieldId + ")" +
                                        " in \"Field\" checking fields dic");
                                    if (fieldsDic.ContainsKey(fieldId))
                                    {
                                        long newId = fieldsDic[fieldId];
                                        Log.GetLog().Debug("The field " + fieldId + " exists in fieldsDic, new Value: " + newId);
                                        r.Field = newId.ToString();
                                        update = true;

                                        Log.GetLog().Debug("Getting field: " + newId);
                                        var field = TemplateModal.Modal.GetField(newId, db);
                                        if (field != null && field.FieldID > 0 && (field.DataType == (int)FieldTypes.Lookup || field.DataType == (int)FieldTypes.MultiLookup))
                                        {
                                            Log.GetLog().Debug("The field: " + newId + " is a lookup or multilookup field, checking values");
                                            if (r.Values != null && r.Values.Count > 0)
                                            {
                                                r.Values = ReplaceLookupValues(lookupValuesDic, r.Values);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Log.GetLog().Debug("The field " + fieldId + " dosn't exist in fieldsDic");
                                    }
                                }
                                else if (r.Field == "TemplateName")
                                {
                                    Log.GetLog().Debug("The rule " + ruleType + " in template " + template.TemplateID + " has \"templateName\" as a field, converting values to templates");
                                    if (r.Values != null && r.Values.Count > 0)
                                    {
                                        var ids = new List<string>();
                                        foreach (var v in r.Values)
                                        {
                                            if (long.TryParse(v, out long id))
                                            {
                                                if (templateIDsDic.ContainsKey(id))
                                                {
                                                    Log.GetLog().Debug("The value " + id + " exists in templateIDsDic, new Value: " + templateIDsDic[id]);
                                                    ids.Add(templateIDsDic[id].ToString());
                                                }
                                                else
                                                {
                                                    Log.GetLog().Debug("The value: " + id + " dosn't exist in templateIDsDic");
                                                    ids.Add(v);
                                                }
                                            }
                                            else
                                            {
                                                Log.GetLog().Debug("The value: " + v + " is not numeric");
                                                ids.Add(v);
                                            }
                                        }
                                        r.Values = ids;
                                    }
                                }
                            }

                            // A rule's own TemplateID, when numeric and imported in this run, is
                            // rewritten to the new template ID.
                            if (!string.IsNullOrEmpty(r.TemplateID) && long.TryParse(r.TemplateID, out long templateId))
                            {
                                Log.GetLog().Debug("The rule " + ruleType + " in template " + template.TemplateID + " has a templateID (" + templateId + ")" +
                                    " in \"TemplateID\" checking templates dic");
                                if (templateIDsDic.ContainsKey(templateId))
                                {
                                    Log.GetLog().Debug("The template " + templateId + " exists in templateIDsDic, new Value: " + templateIDsDic[templateId]);
                                    r.TemplateID = templateIDsDic[templateId].ToString();
                                    update = true;
                                }
                                else
                                {
                                    Log.GetLog().Debug("The template " + templateId + " dosn't exist in templateIDsDic");
                                }
                            }
                        }
                        // The whole rule list is written back only if some field or template ID
                        // was remapped.
                        if (update)
                        {
                            string json = JSONHelper.ToJSON(rules);
                            updateTemplateCommands += "UPDATE ABTemplates SET Rules = N'" + json.Replace("'", "''") + "' WHERE TemplateID = " + templateIDsDic[template.TemplateID] + "\r\n";
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.GetLog().Debug("Error parsing rules for template: " + template.TemplateID, exc);
                    }
                }
                // Unlike the other sections, a workflow that parses is always written back, even
                // when no ID inside it changed.
                if (!string.IsNullOrEmpty(template.Workflow))
                {
                    try
                    {
                        Log.GetLog().Debug("Template " + template.TemplateID + " has workflow, parsing and changing templates and fields");
                        WorkFlowEngine workflow = JSONHelper.ToObject<WorkFlowEngine>(template.Workflow);
                        // WfField and SubItemsFrom are passed to GetNewFieldID only when positive.
                        // Zero or negative values stay as they are.
                        if (workflow.WfField > 0)
                        {
                            Log.GetLog().Debug("Getting template " + template.TemplateID + " workflow's new WfField");
                            workflow.WfField = GetNewFieldID(workflow.WfField, fieldsDic);
                        }
                        if (workflow.SubItemsFrom > 0)
                        {
                            Log.GetLog().Debug("Getting template " + template.TemplateID + " workflow's new SubItemsFrom");
                            workflow.SubItemsFrom = GetNewFieldID(workflow.SubItemsFrom, fieldsDic);
                        }
                        if (workflow.Steps != null && workflow.Steps.Count > 0)
                        {
                            for (int i = 0; i < workflow.Steps.Count; i++)
                            {
                                var step = workflow.Steps[i];
                                if (step.templateIds != null && step.templateIds.Count > 0)
                                {
                                    Log.GetLog().Debug("Getting template " + template.TemplateID + " workflow's templates in step " + i);
                                    List<long> newTemplateIDs = new List<long>();
                                    // Non-positive IDs are dropped from the step's list rather
                                    // than copied. For example, [5, 0, 7] becomes two entries, the
                                    // results of GetNewTemplateID for 5 and 7.
                                    step.templateIds.ForEach(id =>
                                    {
                                        if (id > 0)
                                        {
                                            newTemplateIDs.Add(GetNewTemplateID(id, templateIDsDic));
                                        }
                                    });
                                    step.templateIds = newTemplateIDs;
                                }
                                if (step.ValueId > 0)
                                {
                                    Log.GetLog().Debug("Getting template " + template.TemplateID + " workflow's valueID for " + step.ValueId + " in step " + i);
                                    // A positive ValueId is passed with lookupValuesDic to
                                    // GetNewLookupValueID, and the result is stored.
                                    step.ValueId = GetNewLookupValueID(step.ValueId, lookupValuesDic);
                                }
                            }
                        }
                        var strWorkflow = JSONHelper.ToJSON(workflow);
                        updateTemplateCommands += "UPDATE ABTemplates SET Workflow = N'" + strWorkflow.Replace("'", "''") + "' WHERE TemplateID = " + templateIDsDic[template.TemplateID] + "\r\n";
                    }
                    catch (Exception exc)
                    {
                        Log.GetLog().Debug("Error parsing workflow for template: " + template.TemplateID, exc);
                    }
                }
            }
            // This runs outside every try block, so a failure in the batch propagates to
            // AddTemplates' caller after all templates have been inserted.
            if (!string.IsNullOrEmpty(updateTemplateCommands))
            {
                Log.GetLog().Debug("Updating ABTemplates, running SQL:\r\n" + updateTemplateCommands);
                db.Execute(updateTemplateCommands);
            }
            Log.GetLog().Debug("Exiting UpdateTemplates");
        }

        /// <summary>
        /// Maps a list of lookup-value IDs held as strings, keeping order and count. Each numeric
        /// entry found in lookupValuesDic is replaced, and any other entry is copied. For example,
        /// ["3","x","9"] with {3:30} gives ["30","x","9"]. An empty list gives an empty list;
        /// callers pass only non-empty lists.
        /// </summary>
        private static List<string> ReplaceLookupValues(Dictionary<long, long> lookupValuesDic, List<string> values)
        {
            var ids = new List<string>();
            foreach (var v in values)
            {
                if (long.TryParse(v, out long valueId))
                {
                    if (lookupValuesDic.ContainsKey(valueId))
                    {
                        Log.GetLog().Debug("The lookup value: " + valueId + " exists in lookupValuesDic. new value: " + lookupValuesDic[valueId]);
                        ids.Add(lookupValuesDic[valueId].ToString());
                    }
                    else
                    {
                        Log.GetLog().Debug("The lookup value: " + valueId + " dosn't exist in lookupValuesDic");
                        ids.Add(v);
                    }
                }
                else
                {
                    Log.GetLog().Debug("The lookup value: " + v + " is not numeric");
                    ids.Add(v);
                }
            }

            return ids;
        }
    }
}
