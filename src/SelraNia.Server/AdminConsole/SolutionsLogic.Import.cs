/*
 * Imports an exported solutions package into the database and builds the JSON lists of
 * template-linked rows and setting values that an export writes. The helpers each read one table
 * filtered by a comma-separated ID string and return the rows as JSON; the attachment helpers
 * build a shared attachment ID string through out and ref parameters, which GetAttachments then
 * reads. ImportSolutions unpacks the uploaded stream into a temp folder and runs the Add steps in
 * a fixed order inside one transaction. Each step returns dictionaries that map IDs in the package
 * to the IDs of newly inserted rows, and later steps use them to rewrite their own references.
 */
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Enums;
using NPoco;
using System.Collections.Generic;
using System.Security.Principal;
using System;
using System.Linq;
using SelraNia.Shared.Web.Common.Entities;
using System.Data;
using System.IO;
using System.IO.Compression;
using SelraNia.Shared.Web.Common.Helpers;
using Newtonsoft.Json.Linq;
using SelraNia.Shared.Resources;
using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.Zip;

namespace SelraNia.Server.AdminConsole
{
    public partial class SolutionsLogic : BaseModal
    {
    #region Helper Methods

    /// <summary>
    /// Splits on commas, drops empty entries and parses each trimmed piece, so "5,,12" gives [5,
    /// 12]. A whitespace-only entry such as " " survives RemoveEmptyEntries, trims to "" and makes
    /// long.Parse throw FormatException; a value outside the long range throws OverflowException.
    /// </summary>
    private static List<long> ParseIDs(string idsString)
    {
        return idsString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => long.Parse(id.Trim())).ToList();
    }

    /// <summary>
    /// Returns the attachment rows linked to the given templates as JSON and starts the attachment
    /// ID string that the preview and notification helpers extend. The out value is the
    /// comma-joined AttachIDs in query order, repeats included, and is "" when no rows match.
    /// </summary>
    private string GetTemplateAttachments(string templatesString, out string attachIDsString)
    {
        Log.GetLog().Debug("Entering GetTemplateAttachments");
        var db = GetDB(false);

        // An empty or null ID string becomes -1, so ParseIDs always yields one value and the IN
        // list is never empty.
        if (string.IsNullOrEmpty(templatesString))
        {
            templatesString = "-1";
        }

        var sql = "SELECT * FROM ABTemplateAttachments WHERE TemplateID IN (@0)";

        Log.GetLog().Debug("Fetching template attachments, running query: " + sql + " (IDs: " + templatesString + ")");
        // NPoco expands the list bound to @0 into one parameter per ID, so the IN clause receives
        // each parsed ID separately.
        var list = db.Fetch<ABTemplateAttachment>(sql, ParseIDs(templatesString));

        var res = JSONHelper.ToJSON(list);
        attachIDsString = string.Join(",", list.Select(ta => ta.AttachID));

        Log.GetLog().Debug("Exiting GetTemplateAttachments");
        return res;
    }

    /// <summary>
    /// Same query shape as the template helper, but against preview attachments. Because
    /// attachIDsString is ref, the caller's existing IDs are kept and this call's IDs are appended
    /// to them.
    /// </summary>
    private string GetPreviewAttachments(string templatesString, ref string attachIDsString)
    {
        Log.GetLog().Debug("Entering GetPreviewAttachments");
        var db = GetDB(false);

        if (string.IsNullOrEmpty(templatesString))
        {
            templatesString = "-1";
        }

        var sql = "SELECT * FROM ABPreviewAttachments WHERE TemplateID IN (@0)";

        Log.GetLog().Debug("Fetching preview attachments, running query: " + sql + " (IDs: " + templatesString + ")");
        var list = db.Fetch<ABPreviewAttachment>(sql, ParseIDs(templatesString));

        var res = JSONHelper.ToJSON(list);
        var currAttachIDsString = string.Join(",", list.Select(ta => ta.AttachID));
        // Appends only when this query found rows, and adds a comma only when the string already
        // holds IDs. For example, "4,9" plus rows with AttachID 9 and 11 becomes "4,9,9,11";
        // repeats are kept and do no harm in an IN list.
        if (!string.IsNullOrEmpty(currAttachIDsString))
        {
            var separator = "";
            if (!string.IsNullOrEmpty(attachIDsString))
            {
                separator = ",";
            }
            attachIDsString = attachIDsString + separator + currAttachIDsString;
        }

        Log.GetLog().Debug("Exiting GetTemplateAttachments");
        return res;
    }

    /// <summary>
    /// Mirrors GetPreviewAttachments for notification attachments and appends to the same ref
    /// string, so together they accumulate every attachment ID that GetAttachments should read.
    /// </summary>
    private string GetNotificationAttachments(string templatesString, ref string attachIDsString)
    {
        Log.GetLog().Debug("Entering GetNotificationAttachments");
        var db = GetDB(false);

        if (string.IsNullOrEmpty(templatesString))
        {
            templatesString = "-1";
        }

        var sql = "SELECT * FROM ABNotificationAttachments WHERE TemplateID IN (@0)";

        Log.GetLog().Debug("Fetching notification attachments, running query: " + sql + " (IDs: " + templatesString + ")");
        var list = db.Fetch<ABNotificationAttachment>(sql, ParseIDs(templatesString));

        var res = JSONHelper.ToJSON(list);
        var currAttachIDsString = string.Join(",", list.Select(ta => ta.AttachID));
        if (!string.IsNullOrEmpty(currAttachIDsString))
        {
            var separator = "";
            if (!string.IsNullOrEmpty(attachIDsString))
            {
                separator = ",";
            }
            attachIDsString = attachIDsString + separator + currAttachIDsString;
        }

        Log.GetLog().Debug("Exiting GetTemplateAttachments");
        return res;
    }

    /// <summary>
    /// Reads the attachment rows for the accumulated ID string and returns them as JSON. An empty
    /// string becomes -1 so the IN list still has a value.
    /// </summary>
    private string GetAttachments(string attachIDsString)
    {
        Log.GetLog().Debug("Entering GetAttachments");
        if (string.IsNullOrEmpty(attachIDsString))
        {
            attachIDsString = "-1";
        }

        var db = GetDB(false);

        if (string.IsNullOrEmpty(attachIDsString))
        {
            attachIDsString = "-1";
        }

        var sql = "SELECT * FROM ABAttachments WHERE AttachID IN (@0)";

        Log.GetLog().Debug("Fetching attachments, running query: " + sql + " (IDs: " + attachIDsString + ")");
        var list = db.Fetch<ABAttachment>(sql, ParseIDs(attachIDsString));

        var res = JSONHelper.ToJSON(list);

        Log.GetLog().Debug("Exiting GetAttachments");
        return res;
    }

    /// <summary>
    /// Returns the sub-type rows for the given templates plus one further level: the sub-type rows
    /// of the sub-templates those rows point to. The ref string is also widened with those
    /// sub-template IDs, so later queries that take it cover the sub-templates too. If the input
    /// was empty, the caller gets back "-1".
    /// </summary>
    private string GetTemplateSubTypes(ref string templatesString)
    {
        Log.GetLog().Debug("Entering GetTemplateSubTypes");
        var db = GetDB(false);

        if (string.IsNullOrEmpty(templatesString))
        {
            templatesString = "-1";
        }

        var sql = "SELECT * FROM ABTemplateSubTypes WHERE TemplateID IN (@0)";

        Log.GetLog().Debug("Fetching templates sub types, running query: " + sql + " (IDs: " + templatesString + ")");
        var list = db.Fetch<ABTemplateSubType>(sql, ParseIDs(templatesString));

        // The second level runs only when the first query found rows, so subTemplatesIDs is never
        // empty when bound. Deeper levels are not followed.
        if (list.Count > 0)
        {
            Log.GetLog().Debug("Add templates sub types");
            var subTemplatesIDs = list.Select(st => st.SubTemplateID).Distinct().ToList();
            var subTemplatesIDsString = string.Join(",", subTemplatesIDs);

            sql = "SELECT * FROM ABTemplateSubTypes WHERE TemplateID IN (@0)";
            // For example, input "1,2" with SubTemplateIDs 5, 5 and 6 gives subTemplatesIDs [5, 6]
            // and leaves templatesString as "1,2,5,6".
            templatesString = string.Join(",", templatesString, subTemplatesIDsString);

            Log.GetLog().Debug("Fetching sub types templates sub types, running query: " + sql + " (IDs: " + subTemplatesIDsString + ")");
            // Binds the already-parsed long list directly, so no string round trip through
            // ParseIDs is needed.
            var subList = db.Fetch<ABTemplateSubType>(sql, subTemplatesIDs);

            list = list.Concat(subList).ToList();
            // Merging can bring back rows already fetched. How Distinct detects duplicates depends
            // on ABTemplateSubType's equality.
            list = list.ToArray().Distinct().ToList();
        }

        var res = JSONHelper.ToJSON(list);

        Log.GetLog().Debug("Exiting GetTemplateSubTypes");
        return res;
    }

    /// <summary>
    /// Returns the existing-sub-type rows for the given templates as JSON, using the same -1
    /// substitution for an empty ID string.
    /// </summary>
    private string GetTemplateExistingSubTypes(string templatesString)
    {
        Log.GetLog().Debug("Entering GetTemplateExistingSubTypes");
        var db = GetDB(false);

        if (string.IsNullOrEmpty(templatesString))
        {
            templatesString = "-1";
        }

        var sql = "SELECT * FROM ABTemplateExistingSubTypes WHERE TemplateID IN (@0)";

        Log.GetLog().Debug("Fetching templates existing sub types, running query: " + sql + " (IDs: " + templatesString + ")");
        var list = db.Fetch<ABTemplateExistingSubType>(sql, ParseIDs(templatesString));

        var res = JSONHelper.ToJSON(list);

        Log.GetLog().Debug("Exiting GetTemplateExistingSubTypes");
        return res;
    }

    /// <summary>
    /// Packs twelve server settings as name/value pairs for the export, each read with -1 as the
    /// second argument to GetServerSettings. The Name strings are the exact setting keys, so a key
    /// change must be made in both places of an entry.
    /// </summary>
    private string GetExistingCustomFields()
    {
        Log.GetLog().Debug("Entering GetExistingCustomFields");
        var ecfItems = new List<NameLongValue>
            {
                new NameLongValue()
                {
                    Name = "ActualWorkDurationFieldID",
                    Value = SettingsModal.Modal.GetServerSettings("ActualWorkDurationFieldID", -1)
                },

                new NameLongValue()
                {
                    Name = "FutureRecipientsFieldID",
                    Value = SettingsModal.Modal.GetServerSettings("FutureRecipientsFieldID", -1)
                },

                new NameLongValue()
                {
                    Name = "GroupFieldID",
                    Value = SettingsModal.Modal.GetServerSettings("GroupFieldID", -1)
                },

                new NameLongValue()
                {
                    Name = "LastCompletionDateFieldID",
                    Value = SettingsModal.Modal.GetServerSettings("LastCompletionDateFieldID", -1)
                },

                new NameLongValue()
                {
                    Name = "LocationFieldID",
                    Value = SettingsModal.Modal.GetServerSettings("LocationFieldID", -1)
                },

                new NameLongValue()
                {
                    Name = "MeetingDateFieldID",
                    Value = SettingsModal.Modal.GetServerSettings("MeetingDateFieldID", -1)
                },

                new NameLongValue()
                {
                    Name = "RecurrenceConcurrencyFieldID",
                    Value = SettingsModal.Modal.GetServerSettings("RecurrenceConcurrencyFieldID", -1)
                },

                new NameLongValue()
                {
                    Name = "RecurrenceDateFieldID",
                    Value = SettingsModal.Modal.GetServerSettings("RecurrenceDateFieldID", -1)
                },

                new NameLongValue()
                {
                    Name = "RecurrenceDurationFieldID",
                    Value = SettingsModal.Modal.GetServerSettings("RecurrenceDurationFieldID", -1)
                },

                new NameLongValue()
                {
                    Name = "RecurrenceFieldID",
                    Value = SettingsModal.Modal.GetServerSettings("RecurrenceFieldID", -1)
                },

                new NameLongValue()

                {
                    Name = "RecurrenceIntervalFieldID",
                    Value = SettingsModal.Modal.GetServerSettings("RecurrenceIntervalFieldID", -1)
                },

                new NameLongValue()
                {
                    Name = "RecurrenceTimeFieldID",
                    Value = SettingsModal.Modal.GetServerSettings("RecurrenceTimeFieldID", -1)
                },
            };

        Log.GetLog().Debug("Exiting GetExistingCustomFields");
        return JSONHelper.ToJSON(ecfItems);
    }

    /// <summary>
    /// Returns the lookup values of the two recurrence fields taken from server settings, ordered
    /// by FieldID. For example, settings 40 and 41 produce "WHERE FieldID IN (40,41)". Each ID is
    /// inlined into the SQL text as a number rather than bound as a parameter.
    /// </summary>
    private string GetExistingLookupValues()
    {
        Log.GetLog().Debug("Entering GetExistingLookupValues");
        var recurrenceFieldID = SettingsModal.Modal.GetServerSettings("RecurrenceFieldID", -1);
        var recurrenceIntervalFieldID = SettingsModal.Modal.GetServerSettings("RecurrenceIntervalFieldID", -1);

        Log.GetLog().Debug("Fetching lookupvalues of Recurrence Field (ID: " + recurrenceFieldID + ") and Recurrence Interval Field (ID: " + recurrenceIntervalFieldID + ")");
        var db = GetDB(false);

        var sql = "SELECT * FROM ABLookupValues WHERE FieldID IN (" + recurrenceFieldID + "," + recurrenceIntervalFieldID + ") ORDER BY FieldID ASC";
        var lookupValues = db.Fetch<ABLookupValue>(sql);

        var res = JSONHelper.ToJSON(lookupValues);
        Log.GetLog().Debug("Exiting GetExistingLookupValues");
        return res;
    }
    #endregion

    #region Import
    /// <summary>
    /// Returns "" on success or the exception message on failure, so callers must check the string
    /// rather than catch. The principal is dereferenced in the log call before the try, so a null
    /// principal throws to the caller instead of becoming an error message.
    /// </summary>
    public string ImportSolutions(PrincipalItem principal, string fileName, Stream fileStream, bool ignoreInactive = false)
    {
        Log.GetLog().Debug("Entering ImportSolutions, principalID: " + principal.PrincipalID + ", file: " + fileName);
        var error = "";
        var db = GetDB(false);

        try
        {
            // All inserts and updates share this transaction. Complete is reached only when every
            // step succeeds; any exception leaves the using block without it, so NPoco rolls back
            // and a failed import leaves none of its rows behind.
            using (var transaction = db.GetTransaction())
            {
                Log.GetLog().Debug("Validationg zip file");
                var tempFolder = CreateJSONsTempFolder(fileStream);
                // The order below is required. Each call takes dictionaries produced by earlier
                // calls, so moving a step ahead of the one that builds its input would leave those
                // references unmapped.
                var solutionsDic = AddSolutions(db, principal, tempFolder, ignoreInactive);
                var stagesDic = AddStages(db, principal, tempFolder, solutionsDic);
                var attachmentsDic = AddAttachments(db, principal, tempFolder);
                var existingCustomFieldsDic = ParseExistingCustomFields(tempFolder);
                var lookupValueDic = ParseExistingLookupValues(db, tempFolder, existingCustomFieldsDic, ignoreInactive);
                
                List<IDLong> missingUsersFieldParentIDs;
                List<IDNameItem> specialFieldsValues;
                List<IDLong> fieldsCustomTabs;
                
                // AddFields also collects, through its out lists, references that cannot be
                // resolved yet. fieldsCustomTabs waits for AddCustomTabs, and the users and
                // special-field lists wait for AddViews.
                var fieldIDsDic = AddFields(db, principal, tempFolder, existingCustomFieldsDic, out missingUsersFieldParentIDs, out specialFieldsValues, out fieldsCustomTabs);
                var prevLookupValueDic = AddLookupValues(db, tempFolder, fieldIDsDic, existingCustomFieldsDic, lookupValueDic, ignoreInactive);
                var listsDic = AddLists(db, principal, tempFolder, ignoreInactive);
                var fieldListsDic = AddFieldLists(db, tempFolder, fieldIDsDic, listsDic);
                var listValuesDic = AddListValues(db, tempFolder, listsDic, ignoreInactive);

                //Numerators doesn't have ABActive field
                AddNumerators(db, tempFolder, fieldIDsDic, prevLookupValueDic);

                var templatesDic = AddTemplates(db, principal, tempFolder, fieldIDsDic, prevLookupValueDic, ignoreInactive);
                
                AddFieldLabels(db, tempFolder, templatesDic, fieldIDsDic, prevLookupValueDic, listValuesDic, fieldListsDic);
                var customTabsDic = AddCustomTabs(db, tempFolder, templatesDic);

                // Runs only after AddCustomTabs, because it needs customTabsDic to translate the
                // stored LookupParentID values.
                UpdateFieldsCustomTabs(db, fieldIDsDic, customTabsDic, fieldsCustomTabs);
                
                AddCalculatedFieldsRelations(db, tempFolder, templatesDic, fieldIDsDic, principal);
                AddTemplateAttachments(db, tempFolder, templatesDic, attachmentsDic);
                AddPreviewAttachments(db, tempFolder, templatesDic, attachmentsDic);
                AddNotificationAttachments(db, tempFolder, templatesDic, attachmentsDic);
                AddTemplateFields(db, tempFolder, templatesDic, fieldIDsDic, existingCustomFieldsDic, ignoreInactive);
                AddStageTypes(db, tempFolder, stagesDic, templatesDic);
                AddFieldDefaults(db, tempFolder, fieldIDsDic, templatesDic, prevLookupValueDic, listValuesDic, fieldListsDic);
                
                var viewsDic = AddViews(db, principal, tempFolder, templatesDic, fieldIDsDic, prevLookupValueDic, ignoreInactive);
                
                // Placed after AddViews because it takes viewsDic as well as the field and
                // template dictionaries.
                UpdateSpecialFieldsColumns(db, missingUsersFieldParentIDs, specialFieldsValues, fieldIDsDic, templatesDic, viewsDic);
                AddStageView(db, tempFolder, stagesDic, viewsDic);
                
                var statisticsDic = AddStatistics(db, principal, tempFolder, viewsDic, fieldIDsDic, prevLookupValueDic, ignoreInactive);
                AddStageStatistics(db, tempFolder, stagesDic, statisticsDic);

                // Needs stages, views, statistics, templates, fields and lookup values, so it
                // comes after all of their Add steps.
                UpdateStageAdvancedDashboard(db, stagesDic, viewsDic, statisticsDic, templatesDic, fieldIDsDic, prevLookupValueDic);
                
                // Its result is passed on as tableIDsDic, which AddTemplateExistingSubTypes uses
                // to remap TableID.
                var tableIDsDic = ABTemplateSubTypes(db, tempFolder, templatesDic, fieldIDsDic, viewsDic);
                
                AddTemplateExistingSubTypes(db, tempFolder, tableIDsDic, templatesDic, viewsDic);
                AddTemplateSystemFields(db, tempFolder, templatesDic);

                transaction.Complete();
            }
        }
        catch (Exception e)
        {
            Log.GetLog().Error("Error in ImportSolutions", e);
            error = e.Message;
        }

        Log.GetLog().Debug("Exiting ImportSolutions, error: " + error);
        return error;
    }

    /// <summary>
    /// Points the imported fields' LookupParentID at the newly created custom tabs. All updates are
    /// gathered into one CRLF-separated batch and run with a single Execute.
    /// </summary>
    private void UpdateFieldsCustomTabs(Database db, Dictionary<long, long> fieldIDsDic, Dictionary<long, long> customTabsDic, List<IDLong> fieldsCustomTabs)
    {
        Log.GetLog().Debug("Entering UpdateFieldsCustomTabs - Update LookupParentID for FieldsCustomTabs");
        var sql = "";
        
        foreach (IDLong fieldCustomTab in fieldsCustomTabs)
        {
            // An entry is updated only when its field was remapped, its Value is above 1 and that
            // Value has a new custom tab. Values 0 and 1, or unknown ones, are only logged. For
            // example, ID 10 and Value 7, with fieldIDsDic[10]=110 and customTabsDic[7]=207, adds
            // "UPDATE ABFields SET LookupParentID = 207 WHERE FieldID = 110".
            if (fieldIDsDic.ContainsKey(fieldCustomTab.ID) && fieldCustomTab.Value > 1 && customTabsDic.ContainsKey(fieldCustomTab.Value))
            {
                Log.GetLog().Debug("Field " + fieldCustomTab.ID + "(new value: " + fieldIDsDic[fieldCustomTab.ID] + ") has value in column LookupParentID: " + fieldCustomTab.Value + ", updating to new value: " + customTabsDic[fieldCustomTab.Value]);
                sql += "UPDATE ABFields SET LookupParentID = " + customTabsDic[fieldCustomTab.Value] + " WHERE FieldID = " + fieldIDsDic[fieldCustomTab.ID] + "\r\n";
                continue;
            }
            
            Log.GetLog().Debug("Field " + fieldCustomTab.ID + "(new value: " + (fieldIDsDic.ContainsKey(fieldCustomTab.ID) ? fieldIDsDic[fieldCustomTab.ID].ToString() : "none") + ") has value in column LookupParentID: " + fieldCustomTab.Value + ", but doesnt have a new value in customTabsDic");
        }
        
        // No statement is sent when nothing qualified, including when the list is empty.
        if (!string.IsNullOrEmpty(sql))
        {
            Log.GetLog().Debug("Running UPDATE CustomTabs on ABFields, SQL:\r\n" + sql);
            db.Execute(sql);
        }
        else
        {
            Log.GetLog().Debug("no need to update CustomTabs on ABFields");
        }
        
        Log.GetLog().Debug("Exiting UpdateFieldsCustomTabs");
    }

    /// <summary>
    /// Inserts every row from TemplateExistingSubTypes.json after remapping four references.
    /// TableID is remapped through tableIDsDic, TemplateID and ExistingTemplateID both through
    /// templatesDic, and ViewID through viewIDsDic. A reference without a mapping keeps its package
    /// value, and the row is still inserted.
    /// </summary>
    private void AddTemplateExistingSubTypes(Database db, string tempFolder, Dictionary<long, long> tableIDsDic, Dictionary<long, long> templatesDic, Dictionary<long, long> viewIDsDic)
    {
        Log.GetLog().Debug("Entering AddTemplateExistingSubTypes");
        
        Log.GetLog().Debug("Getting template existing sub types from file: " + tempFolder + @"\TemplateExistingSubTypes.json");
        // File.ReadAllText throws if the file is missing, which aborts the import and rolls back
        // the transaction.
        var templateExistingSubTypesJson = File.ReadAllText(tempFolder + @"\TemplateExistingSubTypes.json");
        Log.GetLog().Debug("template existing sub types json: " + templateExistingSubTypesJson);

        Log.GetLog().Debug("Parsing template existing sub types");
        var list = JSONHelper.ToObject<List<ABTemplateExistingSubType>>(templateExistingSubTypesJson);
        foreach (var entity in list)
        {
            if (tableIDsDic.ContainsKey(entity.TableID))
            {
                Log.GetLog().Debug("TableID " + entity.TableID + " in template existing sub type exists in tableIDsDic (new value: " + tableIDsDic[entity.TableID] + ", changing before insert");
                entity.TableID = tableIDsDic[entity.TableID];
            }
            else
            {
                Log.GetLog().Debug("TableID " + entity.TableID + " in template existing sub type doesn't exist in tableIDsDic, keeping original value");
            }

            if (templatesDic.ContainsKey(entity.TemplateID))
            {
                Log.GetLog().Debug("TemplateID " + entity.TemplateID + " in template existing sub type exists in templatesDic (new value: " + templatesDic[entity.TemplateID] + ", changing before insert");
                entity.TemplateID = templatesDic[entity.TemplateID];
            }
            else
            {
                Log.GetLog().Debug("TemplateID " + entity.TemplateID + " in template existing sub type doesn't exist in templatesDic, keeping original value");
            }

            // ExistingTemplateID is looked up in the same templatesDic as TemplateID, so it
            // changes only when it names a template imported in this package.
            if (templatesDic.ContainsKey(entity.ExistingTemplateID))
            {
                Log.GetLog().Debug("ExistingTemplateID " + entity.ExistingTemplateID + " in template existing sub type exists in templatesDic (new value: " + templatesDic[entity.ExistingTemplateID] + ", changing before insert");
                entity.ExistingTemplateID = templatesDic[entity.ExistingTemplateID];
            }
            else
            {
                Log.GetLog().Debug("ExistingTemplateID " + entity.ExistingTemplateID + " in template existing sub type doesn't exist in templatesDic, keeping original value");
            }
            
            if (viewIDsDic.ContainsKey(entity.ViewID))
            {
                Log.GetLog().Debug("ViewID " + entity.ViewID + " in template existing sub type exists in viewIDsDic (new value: " + viewIDsDic[entity.ViewID] + ", changing before insert");
                entity.ViewID = viewIDsDic[entity.ViewID];
            }
            else
            {
                Log.GetLog().Debug("ViewID " + entity.ViewID + " in template existing sub type doesn't exist in viewIDsDic, keeping original value");
            }
            
            Log.GetLog().Debug("Inserting template existing sub type: " + entity.TableID + "-" + entity.TemplateID + " to DB");
            db.Insert(entity);
            Log.GetLog().Debug("template existing sub type " + entity.TableID + "-" + entity.TemplateID + " was added to DB");
        }
        
        Log.GetLog().Debug("Exiting AddTemplateExistingSubTypes");
    }

    /// <summary>
    /// Inserts the template system-field rows from TemplateSystemFields.json. Unlike
    /// AddTemplateExistingSubTypes, a row whose TemplateID has no mapping in templatesDic is
    /// skipped rather than inserted with its package ID.
    /// </summary>
    private void AddTemplateSystemFields(Database db, string tempFolder, Dictionary<long, long> templatesDic)
    {
        Log.GetLog().Debug("Entering AddTemplateSystemFields");
        
        Log.GetLog().Debug("Getting template system fields from file: " + tempFolder + @"\TemplateSystemFields.json");
        var templateSystemFieldsJson = File.ReadAllText(tempFolder + @"\TemplateSystemFields.json");
        Log.GetLog().Debug("template system fields json: " + templateSystemFieldsJson);

        Log.GetLog().Debug("Parsing template system fields");
        var list = JSONHelper.ToObject<List<ABTemplateSystemField>>(templateSystemFieldsJson);
        foreach (var entity in list)
        {
            if (templatesDic.ContainsKey(entity.TemplateID))
            {
                Log.GetLog().Debug("TemplateID " + entity.TemplateID + " in template system fields exists in templatesDic (new value: " + templatesDic[entity.TemplateID] + ", changing before insert");
                entity.TemplateID = templatesDic[entity.TemplateID];
                db.Insert(entity);
            }
            else
            {
                Log.GetLog().Debug("TemplateID " + entity.TemplateID + " in template system fields doesn't exist in templatesDic, skipping insert");
            }
        }
        
        Log.GetLog().Debug("Exiting AddTemplateSystemFields");
    }
    #endregion
    }        
}
