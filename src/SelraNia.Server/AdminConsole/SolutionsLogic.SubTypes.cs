/*
 * Imports template sub types and stage statistics from JSON files in an unpacked folder, then
 * rewrites stored references so that they point at the IDs the target database assigned. Each
 * method receives dictionaries that map an exported ID to its new ID, looks every reference up in
 * them, and leaves an ID unchanged when it has no entry. Template sub types need two passes: each
 * row is inserted first, and its parent-table link is fixed afterwards, once every new ID is
 * known. The update methods build their UPDATE statements as one string of CRLF-separated lines
 * and run it with a single Execute call. Field Extra values and stage dashboard JSON are rewritten
 * this way.
 */
using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;
using System.IO;
using NPoco;

using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common;
using SelraNia.Shared.Web.Common.Entities.TopSql;

using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Entities.Views;
using System.Web;
using System.Web.Script.Serialization;
using SelraNia.Server.Data.Dashboard;
using System.Security.Cryptography;

using System.Web.Script.Serialization;
using System.Web.UI.WebControls;
using System.Web.UI;
using NetSqlAzMan;
using NetSqlAzMan.Cache;
using NetSqlAzMan.Interfaces;
using NetSqlAzMan.Security;
using ICSharpCode.SharpZipLib.Zip;
using SelraNia.Shared.Resources;
using Nest;
using SelraNia.Server.AdminConsole;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using global::SelraNia.Shared.Web.Common.Entities.TopSql;


namespace SelraNia.Server.AdminConsole
{
    public partial class SolutionsLogic : SelraNia.Server.Data.Dashboard.BaseModal
    {
        /// <summary>
        /// Returns a dictionary from each exported template sub type ID to the ID its inserted row
        /// received. Before each insert, the row's template, sub-template, view, auto-insertion
        /// view, column and parent field references are remapped through templatesDic, viewIDsDic
        /// and fieldsDic.
        /// </summary>
        private Dictionary<long, long> ABTemplateSubTypes(Database db, string tempFolder, Dictionary<long, long> templatesDic, Dictionary<long, long> fieldsDic, Dictionary<long, long> viewIDsDic)
        {
            Log.GetLog().Debug("Entering ABTemplateSubTypes"); 

            Log.GetLog().Debug($"Getting template sub types from file: {tempFolder}\\TemplateSubTypes.json");

            // The path is the folder plus a backslash and a fixed file name. If the file is
            // missing, ReadAllText throws and the method exits before any row is inserted.
            string templateSubTypesJson = System.IO.File.ReadAllText(tempFolder + "\\TemplateSubTypes.json");

            Log.GetLog().Debug($"template sub types json: {templateSubTypesJson}");

            Log.GetLog().Debug("Parsing template sub types");
            // These parsed objects are changed in place and then handed to UpdateTemplateSubTypes,
            // so their state after the loop matters to the second pass.
            List<ABTemplateSubType> templateSubTypes = JSONHelper.ToObject<List<ABTemplateSubType>>(templateSubTypesJson);

            // Gets one entry per inserted row, keyed by the exported ID, so a later step can turn
            // any exported sub type ID into its new ID.
            Dictionary<long, long> templateSubTypesDic = new Dictionary<long, long>();

            foreach (var templateSubType in templateSubTypes)
            {
                // Update changed template, view, fields (if needed)
                if (templatesDic.ContainsKey(templateSubType.TemplateID))
                {
                    // The template reference is swapped for the new template's ID. For example,
                    // with templatesDic {5:812}, TemplateID 5 becomes 812. An unmapped ID is
                    // inserted as it is.
                    Log.GetLog().Debug($"TemplateID {templateSubType.TemplateID} in template sub type {templateSubType.ID} exists in templatesDic (new value: {templatesDic[templateSubType.TemplateID]}, changing before insert");
                    templateSubType.TemplateID = templatesDic[templateSubType.TemplateID];
                }
                else
                {
                    Log.GetLog().Debug($"TemplateID {templateSubType.TemplateID} in template sub type {templateSubType.ID} doesn't exist in templatesDic, keeping original value");
                }

                if (templatesDic.ContainsKey(templateSubType.SubTemplateID))
                {
                    // SubTemplateID also names a template, so it goes through the same
                    // templatesDic map as TemplateID.
                    Log.GetLog().Debug($"SubTemplateID {templateSubType.SubTemplateID} in template sub type {templateSubType.ID} exists in templatesDic (new value: {templatesDic[templateSubType.SubTemplateID]}, changing before insert");
                    templateSubType.SubTemplateID = templatesDic[templateSubType.SubTemplateID];
                }
                else
                {
                    Log.GetLog().Debug($"SubTemplateID {templateSubType.SubTemplateID} in template sub type {templateSubType.ID} doesn't exist in templatesDic, keeping original value");
                }

                if (viewIDsDic.ContainsKey(templateSubType.ViewID))
                {
                    // ViewID is remapped through the view map. For example, with viewIDsDic
                    // {42:900}, ViewID 42 is stored as 900.
                    Log.GetLog().Debug($"ViewID {templateSubType.ViewID} in template sub type {templateSubType.ID} exists in viewIDsDic (new value: {viewIDsDic[templateSubType.ViewID]}, changing before insert");
                    templateSubType.ViewID = viewIDsDic[templateSubType.ViewID];
                }
                else
                {
                    Log.GetLog().Debug($"ViewID {templateSubType.ViewID} in template sub type {templateSubType.ID} doesn't exist in viewIDsDic, keeping original value");
                }
                // AutoInsertionViewID is nullable. Only a positive value is looked up; null or 0
                // is kept and logged as empty.
                if (templateSubType.AutoInsertionViewID != null && templateSubType.AutoInsertionViewID > 0 && templateSubType.AutoInsertionViewID != null)
                {
                    if (viewIDsDic.ContainsKey(templateSubType.AutoInsertionViewID.Value))
                    {
                        Log.GetLog().Debug($"AutoInsertionViewID {templateSubType.AutoInsertionViewID.Value} in template sub type {templateSubType.ID} exists in viewIDsDic (new value: {viewIDsDic[templateSubType.AutoInsertionViewID.Value]}, changing before insert");
                        templateSubType.AutoInsertionViewID = viewIDsDic[templateSubType.AutoInsertionViewID.Value];
                    }
                    else
                    {
                        Log.GetLog().Debug($"AutoInsertionViewID {templateSubType.AutoInsertionViewID.Value} in template sub type {templateSubType.ID} doesn't exist in viewIDsDic, keeping original value");
                    }
                }
                else
                {
                    Log.GetLog().Debug($"AutoInsertionViewID in template sub type {templateSubType.ID} is empty");
                }


                // Columns holds the JSON text of a ColumnItem list. It is deserialized, its field
                // references are converted with ConvertColumns and fieldsDic, and it is serialized
                // back into the same property.
                if (!String.IsNullOrEmpty(templateSubType.Columns))
                {
                    Log.GetLog().Debug($"Parsing and converting columns for template sub type {templateSubType.ID}");
                    try
                    {
                        List<ColumnItem> columns = JSONHelper.ToObject<List<ColumnItem>>(templateSubType.Columns);
                        columns = ConvertColumns(columns, fieldsDic);
                        templateSubType.Columns = JSONHelper.ToJSON(columns);
                    }
                    catch (Exception ex)
                    {
                        // A parse or conversion failure is only logged at Debug level. The row is
                        // still inserted with its original Columns text, so its field references
                        // stay the exported ones.
                        Log.GetLog().Debug($"Error parsing Columns in template sub type {templateSubType.ID}", ex);
                    }
                }
                else
                {
                    Log.GetLog().Debug($"The columns in template sub type {templateSubType.ID} are empty");
                }

                // Only a positive ParentFieldID is remapped through GetNewFieldID; null or 0 is
                // stored unchanged.
                if (templateSubType.ParentFieldID != null && templateSubType.ParentFieldID > 0)
                {
                    Log.GetLog().DebugFormat("Getting new Parent field id {0}, for table {1}", templateSubType.ParentFieldID, templateSubType.ID);                    
                    var parentFieldID = templateSubType.ParentFieldID.Value;
                    parentFieldID = GetNewFieldID(parentFieldID, fieldsDic);
                    Log.GetLog().DebugFormat("New ParentFieldID: {0}, for table {1}", parentFieldID, templateSubType.ID);
                    templateSubType.ParentFieldID = parentFieldID;
                }

                Log.GetLog().Debug($"Inserting template sub type: {templateSubType.ID} to DB");
                // ParentTableID is not remapped here and is inserted with its exported value. The
                // parent row may come later in the list, so its new ID may not exist yet;
                // UpdateTemplateSubTypes corrects it after all rows are in.
                long oldID = templateSubType.ID;
                // Insert returns the generated key as an object. It is unboxed as decimal and then
                // converted to long, because unboxing a boxed decimal straight to long throws
                // InvalidCastException.
                long newID = (long)(decimal)db.Insert(templateSubType);
                Log.GetLog().Debug($"template sub type {oldID} was added to DB, new ID: {newID}");

                // Add throws ArgumentException if two rows in the file share an exported ID. In
                // that case the loop stops, and the rows inserted so far stay in the database.
                templateSubTypesDic.Add(oldID, newID);
                // The exported ID is put back because UpdateTemplateSubTypes finds each row's new
                // ID by looking up templateSubType.ID in templateSubTypesDic.
                templateSubType.ID = oldID;// return old ID for update mechanism
            }

            // Update table data
            UpdateTemplateSubTypes(db, templateSubTypes, templateSubTypesDic);

            // Logs the finished map as pairs in the form {old:new}, for example
            // [{10:501},{11:502}].
            Log.GetLog().Debug($"Exiting ABTemplateSubTypes, templateSubTypesDic: [{string.Join(",", templateSubTypesDic.Keys.Select(k => "{" + k.ToString() + ":" + templateSubTypesDic[k].ToString() + "}"))}]");
            return templateSubTypesDic;
        }

        /// <summary>
        /// Second pass that links each inserted sub type to the new ID of its parent table. For
        /// example, exported rows 10 (no parent) and 11 (parent 10), inserted as 501 and 502, give
        /// "UPDATE ABTemplateSubTypes SET ParentTableID = 501 WHERE ID = 502".
        /// </summary>
        private void UpdateTemplateSubTypes(Database db, List<ABTemplateSubType> templateSubTypes, Dictionary<long, long> templateSubTypesDic)
        {
            Log.GetLog().Debug("Entering UpdateTemplateSubTypes");

            // Collects one statement per line so that all parent links are sent in a single
            // Execute call.
            string sqlBuilder = "";

            foreach (var templateSubType in templateSubTypes)
            {
                // A ParentTableID of 0 or less means the row has no parent, and no statement is
                // produced for it.
                if (templateSubType.ParentTableID > 0)
                {
                    Log.GetLog().Debug($"Template sub type {templateSubType.ID} has parent table {templateSubType.ParentTableID}");
                    if (templateSubTypesDic.ContainsKey(templateSubType.ParentTableID))
                    {
                        Log.GetLog().Debug($"ParentTableID {templateSubType.ParentTableID} in template sub type {templateSubType.ID} exists in templateSubTypesDic (new value: {templateSubTypesDic[templateSubType.ParentTableID]}, updating value");
                        // The WHERE lookup by templateSubType.ID finds an entry for every row in
                        // this list. The first pass added each row's exported ID to the map before
                        // restoring it, and a failed Add would have ended that pass before this
                        // point.
                        sqlBuilder += "UPDATE ABTemplateSubTypes SET ParentTableID = " + templateSubTypesDic[templateSubType.ParentTableID] + " WHERE ID = " + templateSubTypesDic[templateSubType.ID] + "\r\n";
                    }
                    else
                    {
                        // If the parent is not among the imported rows, the row keeps the exported
                        // parent ID it was inserted with.
                        Log.GetLog().Debug($"ParentTableID {templateSubType.ParentTableID} in template sub type {templateSubType.ID} doesn't exist in templateSubTypesDic, keeping original value");
                    }
                }
                else
                {
                    Log.GetLog().Debug($"Template sub type {templateSubType.ID} has no parent table");
                }
            }

            // When no row had a mapped parent, the string stays empty and nothing is executed.
            if (!String.IsNullOrEmpty(sqlBuilder))
            {
                Log.GetLog().Debug($"Updating ABTemplateSubTypes, sql:\r\n{sqlBuilder}");
                db.Execute(sqlBuilder);
            }

            Log.GetLog().Debug("Exiting UpdateTemplateSubTypes");
        }
        /// <summary>
        /// Rewrites two ABFields columns on copied fields: InheritsFrom, which holds a template ID,
        /// and Extra, when it names a public view. Either list may be null, in which case that part
        /// is skipped.
        /// </summary>
        private void UpdateSpecialFieldsColumns(Database db, List<IDLong> inheritsFromFields, List<IDNameItem> extraFields, Dictionary<long, long> fieldsDic, Dictionary<long, long> templatesDic, Dictionary<long, long> viewIDsDic)
        {
            Log.GetLog().Debug("Entering UpdateSpecialFieldsColumns");
            string sql = "";

            // inheritsFromFields - Changing InheritsFrom templateID according to the new templates   
            if (inheritsFromFields != null)
            {
                Log.GetLog().Debug("Updating InheritsFrom in ABFields");
                // In each IDLong, ID is the exported field ID and Value is the exported template
                // ID. A statement is produced only when both appear in their maps; otherwise the
                // field is only logged.
                foreach (var inheritsFromField in inheritsFromFields)
                {
                    if (fieldsDic.ContainsKey(inheritsFromField.ID))
                    {
                        var fieldId = fieldsDic[inheritsFromField.ID];
                        Log.GetLog().Debug($"FieldID {inheritsFromField.ID} exists in fieldsDic (new value: {fieldId})");

                        if (templatesDic.ContainsKey(inheritsFromField.Value))
                        {
                            var templateId = templatesDic[inheritsFromField.Value];
                            Log.GetLog().Debug($"Inherits from TemplateID {inheritsFromField.Value} exists in templatesDic (new value: {templateId}), updating ABFields");
                            // For example, field 17 mapped to 1017 with InheritsFrom 5 mapped to
                            // 812 gives "UPDATE ABFields SET InheritsFrom = 812 WHERE FieldID =
                            // 1017".
                            sql += "UPDATE ABFields SET InheritsFrom = " + templateId + " WHERE FieldID = " + fieldId + "\r\n";
                        }
                        else
                        {
                            Log.GetLog().Debug($"Inherits from TemplateID {inheritsFromField.Value} doesn't exist in templatesDic");
                        }
                    }
                    else
                    {
                        Log.GetLog().Debug($"FieldID {inheritsFromField.ID} doesn't exist in fieldsDic");
                    }
                }
            }


            // extraFields - Changing Extra viewID according to the new views  
            if (extraFields != null)
            {
                Log.GetLog().Debug("Updating extraFields in ABFields");
                // In each IDNameItem, ID is the exported field ID and Name carries the field's
                // Extra text.
                foreach (var extraField in extraFields)
                {
                    if (fieldsDic.ContainsKey(extraField.ID))
                    {
                        var fieldId = fieldsDic[extraField.ID];
                        Log.GetLog().Debug($"FieldID {extraField.ID} exists in fieldsDic (new value: {fieldId})");
                        var extraName = extraField.Name;
                        if (!String.IsNullOrEmpty(extraName))
                        {
                            // Only Extra text that starts with exactly "publicView: "
                            // (case-sensitive, including the single space) is rewritten. Any other
                            // Extra value is left untouched.
                            if (extraName.StartsWith("publicView: "))
                            {
                                string extraValue = extraName.Substring("publicView: ".Length);
                                long viewID;
                                // If the text after the prefix does not parse as a long, no
                                // statement is produced and the stored Extra keeps the exported
                                // view ID.
                                if (long.TryParse(extraValue, out viewID))
                                {
                                    if (viewIDsDic.ContainsKey(viewID))
                                    {
                                        var newViewID = viewIDsDic[viewID];
                                        Log.GetLog().Debug($"Extra ViewID {viewID} exists in viewIDsDic (new value: {newViewID}), updating ABFields");
                                        // The new value keeps the same prefix format. For example,
                                        // "publicView: 42" with viewIDsDic {42:900} on field 17,
                                        // mapped to 1017, becomes N'publicView: 900' for FieldID
                                        // 1017.
                                        sql += "UPDATE ABFields SET Extra = N'publicView: " + newViewID + "' WHERE FieldID = " + fieldId + "\r\n";
                                    }
                                    else
                                    {
                                        Log.GetLog().Debug($"Extra viewID {viewID} doesn't exist in viewIDsDic");
                                    }
                                }
                                else
                                {
                                    Log.GetLog().Debug($"ViewID in Extra in the field {extraField.ID} is not numeric, keeping original value");
                                }
                            }
                            else
                            {
                                Log.GetLog().Debug($"Extra doesn't start with 'publicView' in the field {extraField.ID}");
                            }
                        }
                        else
                        {
                            Log.GetLog().Debug($"Extra is empty in the field {extraField.ID}");
                        }
                    }
                    else
                    {
                        Log.GetLog().Debug($"FieldID {extraField.ID} doesn't exist in fieldsDic");
                    }
                }
            }

            // All InheritsFrom and Extra updates run together as one batch, and the call is
            // skipped when no statement was produced.
            if (!String.IsNullOrEmpty(sql))
            {
                Log.GetLog().Debug($"Updating ABFields, running sql:\r\n{sql}");
                db.Execute(sql);
            }

            Log.GetLog().Debug("Exiting UpdateSpecialFieldsColumns");
        }
        /// <summary>
        /// For each imported stage, loads its dashboard JSON from the new stage row, converts an
        /// old-layout dashboard to the current one, and remaps the view, statistic, template, field
        /// and lookup value IDs it holds. A dashboard is written back only if it is flagged as
        /// changed.
        /// </summary>
        private void UpdateStageAdvancedDashboard(Database db, Dictionary<long, long> stagesIDsDic, Dictionary<long, long> viewIDsDic,
                                Dictionary<long, long> statisticIDsDic, Dictionary<long, long> templatesDic,
                                Dictionary<long, long> fieldsDic, Dictionary<long, long> lookupValuesDic)
        {
            Log.GetLog().Debug("Entering UpdateStageAdvancedDashboard");
            string sql = "";

            // The dictionary keys are exported stage IDs, but each stage is read by its new ID, so
            // the stage rows must already be in the database.
            foreach (var originalStageID in stagesIDsDic.Keys)
            {
                var newStageID = stagesIDsDic[originalStageID];
                // Any exception for one stage is logged and skips only that stage. Statements
                // already collected for other stages are still executed after the loop.
                try
                {
                    Log.GetLog().DebugFormat("Fetching stage: {0}", newStageID);

                    var stage = db.SingleById<ABStage>(newStageID);
                    Log.GetLog().DebugFormat("Retrieved stage: {0} from DB", newStageID);

                    // A stage without dashboard text produces no statement.
                    if (stage != null && stage.Dashboard != null)
                    {
                        Log.GetLog().DebugFormat("Parsing Advanced Dashboard JSON in stage: {0}, JSON: {1}", newStageID, stage.Dashboard);

                        DashboardItem dashboard = null;
                        try
                        {
                            dashboard = JSONHelper.ToObject<DashboardItem>(stage.Dashboard);
                            // The JSON parsed but has no Screens, which is how an old-layout
                            // dashboard looks. It is treated as old only if the text mentions
                            // UpperScreen or LowerScreen; otherwise the dashboard keeps null
                            // Screens and no screen is remapped.
                            if (dashboard != null && dashboard.Screens == null)
                            {
                                // Old version, replace entitites
                                if (stage.Dashboard.Contains("UpperScreen") || stage.Dashboard.Contains("LowerScreen"))
                                {
                                    // The type name inside the JSON text is renamed so that the
                                    // serializer builds an OldDashboardItem. This changes only the
                                    // in-memory stage; the row itself is written only through the
                                    // SQL built below.
                                    stage.Dashboard = stage.Dashboard.Replace("SelraNia.Shared.Web.Common.Entities.DashboardItem", "SelraNia.Shared.Web.Common.Entities.OldDashboardItem");
                                    var oldDashboard = JSONHelper.ToObject<OldDashboardItem>(stage.Dashboard);
                                    dashboard = DashboardModal.Modal.ConvertOldDashboardObjectToNew(oldDashboard);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // If the current-layout parse throws, the old layout is parsed
                            // directly, without the type-name rewrite. If that also fails,
                            // dashboard stays null and the stage gets no update.
                            Log.GetLog().DebugFormat("Error converting json: {0} to DashboardItem object, trying to parse to old entity", stage.Dashboard);

                            // Old version, replace entitites
                            try
                            {
                                var oldDashboard = JSONHelper.ToObject<OldDashboardItem>(stage.Dashboard);
                                dashboard = DashboardModal.Modal.ConvertOldDashboardObjectToNew(oldDashboard);
                            }
                            catch (Exception ex2)
                            {
                                Log.GetLog().Error($"Failed to convert old entity {stage.Dashboard} to new dashboard entity", ex2);
                            }
                        }


                        // Set whenever a part of the dashboard has been remapped or rebuilt. Only
                        // flagged dashboards are serialized and written.
                        bool dashboardToUpdate = false;

                        if (dashboard != null)
                        {
                            if (dashboard.Screens != null)
                            {
                                foreach (var screen in dashboard.Screens)
                                {
                                    // A screen ID of 0 or less is an empty slot and is not looked
                                    // up, but its ParentScreenIDs and SameParentFields are still
                                    // processed below.
                                    if (screen.ID > 0)
                                    {
                                        // The screen type decides which map applies: ListView
                                        // screens use viewIDsDic and Statistics screens use
                                        // statisticIDsDic. Other types keep their ID.
                                        switch (screen.Type)
                                        {
                                            case (int)ScreenType.ListView:
                                                if (viewIDsDic.ContainsKey(screen.ID))
                                                {
                                                    Log.GetLog().DebugFormat("Old ViewID: {0} exists in viewIDsDic (new ID: {1}), Replacing for UpperScreen #{2} in stage {3}",
                                                            screen.ID, viewIDsDic[screen.ID], screen.Name, newStageID);
                                                    screen.ID = viewIDsDic[screen.ID];
                                                    dashboardToUpdate = true;
                                                }
                                                else
                                                {
                                                    Log.GetLog().DebugFormat("Old ViewID: {0} doesn't exists in viewIDsDic, Skipping Replace for UpperScreen #{1} in stage {2}",
                                                            screen.ID, screen.Name, newStageID);
                                                }
                                                break;

                                            case (int)ScreenType.Statistics:
                                                if (statisticIDsDic.ContainsKey(screen.ID))
                                                {
                                                    Log.GetLog().DebugFormat("Old StatisticID: {0} exists in statisticIDsDic (new ID: {1}), Replacing for UpperScreen #{2} in stage {3}",
                                                            screen.ID, statisticIDsDic[screen.ID], screen.Name, newStageID);
                                                    screen.ID = statisticIDsDic[screen.ID];
                                                    dashboardToUpdate = true;
                                                }
                                                else
                                                {
                                                    Log.GetLog().DebugFormat("Old StatisticID: {0} doesn't exists in statisticIDsDic, Skipping Replace for UpperScreen #{1} in stage {2}",
                                                            screen.ID, screen.Name, newStageID);
                                                }
                                                break;

                                            default:
                                                Log.GetLog().DebugFormat("screen #{0} Type is illegal, Skipping Replace", screen.Name);
                                                break;
                                        }

                                    }
                                    else
                                    {
                                        Log.GetLog().DebugFormat("screen #{0} is empty, Skipping Replace", screen.Name);
                                    }

                                    // ParentScreenIDs is a comma list whose sign tells the kind of
                                    // screen: a negative entry is a view ID and any other entry is
                                    // a statistic ID, so 0 goes to the statistic map. If
                                    // GetNewViewID maps 42 to 900 and GetNewStatisticID maps 7 to
                                    // 300, then "-42,7" becomes "-900,300".
                                    if (!String.IsNullOrEmpty(screen.ParentScreenIDs))
                                    {
                                        var parentScreenIDs = screen.ParentScreenIDs.Split(',');
                                        string newParentScreenIDs = "";
                                        string delimiter = "";
                                        long tempId;
                                        foreach (var parentScreenID in parentScreenIDs)
                                        {
                                            if (long.TryParse(parentScreenID, out tempId))
                                            {
                                                if (tempId < 0)
                                                {
                                                    // The minus sign is removed for the lookup and added
                                                    // back in the text, so the entry still marks a view.
                                                    newParentScreenIDs += delimiter + "-" + GetNewViewID(-tempId, viewIDsDic);
                                                }
                                                else
                                                {
                                                    newParentScreenIDs += delimiter + GetNewStatisticID(tempId, statisticIDsDic);
                                                }
                                            }
                                            else
                                            {
                                                Log.GetLog().DebugFormat("Old parentScreenID: {0} is not a valid, keeping original value for UpperScreen #{1} in stage {2}",
                                                            parentScreenID, screen.Name, newStageID);
                                                // An entry that is not numeric is copied as it is,
                                                // so the list keeps the same number of entries in
                                                // the same order.
                                                newParentScreenIDs += delimiter + parentScreenID;
                                            }
                                            delimiter = ",";
                                        }

                                        // Any non-empty list flags the dashboard for rewriting,
                                        // even if none of its entries changed.
                                        dashboardToUpdate = true;
                                        screen.ParentScreenIDs = newParentScreenIDs;
                                    }

                                    // SameParentFields holds child and parent field IDs as
                                    // strings. Numeric ones are remapped through fieldsDic and
                                    // stored back as text; others are kept. A non-empty list
                                    // always flags the dashboard.
                                    if (screen.SameParentFields != null && screen.SameParentFields.Count > 0)
                                    {
                                        dashboardToUpdate = true;
                                        foreach (var sameParentField in screen.SameParentFields)
                                        {
                                            long fieldId;
                                            if (long.TryParse(sameParentField.ChildFieldID, out fieldId))
                                            {
                                                sameParentField.ChildFieldID = GetNewFieldID(fieldId, fieldsDic).ToString();
                                            }
                                            if (long.TryParse(sameParentField.ParentFieldID, out fieldId))
                                            {
                                                sameParentField.ParentFieldID = GetNewFieldID(fieldId, fieldsDic).ToString();
                                            }
                                        }
                                    }

                                }
                            }
                            else
                            {
                                Log.GetLog().DebugFormat("screens are null, Skipping Replace");
                            }

                            // AffectingPanes
                            if (dashboard.AffectingPanes != null && dashboard.AffectingPanes.Count > 0)
                            {
                                dashboardToUpdate = true;
                                foreach (var affectingPane in dashboard.AffectingPanes)
                                {
                                    affectingPane.TemplateID = GetNewTemplateID(affectingPane.TemplateID, templatesDic);
                                    affectingPane.FieldID = GetNewFieldID(affectingPane.FieldID, fieldsDic);
                                    if (!String.IsNullOrEmpty(affectingPane.Values))
                                    {
                                        // It is a comma delimited list of option IDs
                                        var valueIDs = affectingPane.Values.Split(',');
                                        // Rebuilt with the same commas and order. If
                                        // GetNewLookupValueID maps 3 to 30 and 4 to 40, then
                                        // "3,x,4" becomes "30,x,40", and the non-numeric entry is
                                        // kept.
                                        string newValues = "";
                                        string delimiter = "";
                                        long tempValueId;
                                        foreach (var valueID in valueIDs)
                                        {
                                            if (long.TryParse(valueID, out tempValueId))
                                            {
                                                newValues += delimiter + GetNewLookupValueID(tempValueId, lookupValuesDic);
                                            }
                                            else
                                            {
                                                Log.GetLog().DebugFormat("Old lookupValueID: {0} is not a valid, keeping original value",
                                                            valueID);
                                                newValues += delimiter + valueID;
                                            }
                                            delimiter = ",";
                                        }

                                        affectingPane.Values = newValues;
                                    }

                                    // Tiles (ListView / Statistics)
                                    foreach (var tile in affectingPane.AffectedTiles)
                                    {
                                        // Tiles are remapped by type, like screens. A tile of any
                                        // other type keeps its ID.
                                        switch (tile.Type)
                                        {
                                            case (int)ScreenType.ListView:
                                                tile.ID = GetNewViewID(tile.ID, viewIDsDic);
                                                break;

                                            case (int)ScreenType.Statistics:
                                                tile.ID = GetNewStatisticID(tile.ID, statisticIDsDic);
                                                break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Log.GetLog().DebugFormat("AffectingPanes are null, Skipping Replace");
                            }
                        }

                        if (dashboardToUpdate)
                        {
                            // The whole object is serialized again. A dashboard converted from the
                            // old layout is therefore stored in the current layout.
                            var dashboardJson = JSONHelper.ToJSON(dashboard);

                            // Single quotes in the JSON are doubled so that the text stays inside
                            // the N'...' literal of the statement.
                            sql += "UPDATE ABStages SET Dashboard = N'" + dashboardJson.Replace("'", "''") + "' WHERE StageID = " + newStageID + "\r\n";
                        }
                    }
                    else
                    {
                        Log.GetLog().DebugFormat("Stage: {0} has no advanced dashboard", newStageID);
                    }
                }
                catch (Exception ex)
                {
                    Log.GetLog().Error("Error in UpdateStageAdvancedDashboard for stageID: " + newStageID + ", aborting update", ex);
                }
            }

            // All dashboard updates run as one batch after the loop, and only if at least one
            // stage was flagged.
            if (!String.IsNullOrEmpty(sql))
            {
                Log.GetLog().Debug("Running UPDATE Dashboard in ABStages, SQL:\r\n" + sql);
                db.Execute(sql);
            }

            Log.GetLog().Debug("Exiting UpdateStageAdvancedDashboard");
        }
           

        /// <summary>
        /// Reads the stage-to-statistic links from StageStatistics.json and inserts each one, with
        /// StageID and StatisticID remapped to the new IDs. No ID map is returned.
        /// </summary>
        private void AddStageStatistics(Database db, string tempFolder, Dictionary<long, long> stagesIDsDic, Dictionary<long, long> statisticIDsDic)
        {
            Log.GetLog().Debug("Entering AddStageStatistics");

            Log.GetLog().Debug($"Getting stage statistics from file: {tempFolder}\\StageStatistics.json");

            // A missing file makes ReadAllText throw before any link is inserted.
            string stageStatisticsJson = System.IO.File.ReadAllText(tempFolder + "\\StageStatistics.json");

            Log.GetLog().Debug($"stage statistics json: {stageStatisticsJson}");

            Log.GetLog().Debug("Parsing stage statistics");
            List<ABStageStatistic> stageStatistics = JSONHelper.ToObject<List<ABStageStatistic>>(stageStatisticsJson);

            foreach (var stageStatistic in stageStatistics)
            {
                if (stagesIDsDic.ContainsKey(stageStatistic.StageID))
                {
                    Log.GetLog().Debug($"StageID {stageStatistic.StageID} exists in stagesIDsDic (new value: {stagesIDsDic[stageStatistic.StageID]}), changing before insert");
                    // For example, with stagesIDsDic {3:77}, StageID 3 is stored as 77. An
                    // unmapped stage ID is inserted unchanged.
                    stageStatistic.StageID = stagesIDsDic[stageStatistic.StageID];
                }
                else
                {
                    Log.GetLog().Debug($"StageID {stageStatistic.StageID} doesn't exist in stagesIDsDic keeping old value for insert");
                }

                if (statisticIDsDic.ContainsKey(stageStatistic.StatisticID))
                {
                    Log.GetLog().Debug($"StatisticID {stageStatistic.StatisticID} exists in statisticIDsDic (new value: {statisticIDsDic[stageStatistic.StatisticID]}), changing before insert");
                    // StatisticID goes through statisticIDsDic in the same way. An unmapped value
                    // is inserted as it was exported.
                    stageStatistic.StatisticID = statisticIDsDic[stageStatistic.StatisticID];
                }
                else
                {
                    Log.GetLog().Debug($"StatisticID {stageStatistic.StatisticID} doesn't exist in statisticIDsDic keeping old value for insert");
                }

                Log.GetLog().Debug($"Inserting stage statistic: {{ StageID: {stageStatistic.StageID}, StatisticID: {stageStatistic.StatisticID}}} to DB");
                // The generated key is not kept, because nothing in these methods refers to stage
                // statistic rows by ID.
                db.Insert(stageStatistic);
                Log.GetLog().Debug($"stage statistic: {{ StageID: {stageStatistic.StageID}, StatisticID: {stageStatistic.StatisticID}}} was added to DB");
            }

            Log.GetLog().Debug("Exiting AddStageStatistics");
        }
    }
}
