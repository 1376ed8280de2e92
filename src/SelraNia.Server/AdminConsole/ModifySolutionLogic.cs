/*
 * Exports a chosen set of solutions, together with the rows they depend on, as a zip archive of
 * JSON files. ExportSolutions runs a chain of private queries. Solution IDs select stages, and
 * stage IDs select stage views, stage statistics and stage types. Statistics and stage views yield
 * view IDs, stage types yield template IDs, template fields yield field IDs, and field lists yield
 * list IDs. Each query method builds a SQL IN list from a comma-joined ID string, fetches rows
 * through NPoco, serializes them with JSONHelper and returns the IDs for the next step through an
 * out or ref parameter, so the calls must keep the order shown. When ignoreInactive is set,
 * several steps add Active, Enabled or Disabled conditions or join to ABTemplates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Server.Data.Dashboard;
using System.Data.SqlClient;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Common.Logging;
using NPoco;
using System.Web.Services.Description;
using System.IO;
using System.IO.Compression;

namespace SelraNia.Server.AdminConsole
{
    public partial class SolutionsLogic : BaseModal
    {
        /// <summary>
        /// Returns an empty string on success, with ms holding the zip bytes. On any exception it
        /// logs the error, returns the exception message and leaves ms null, so callers must check
        /// the returned string before using ms. An empty ids list joins to an empty string, which
        /// each query below turns into -1.
        /// </summary>
        public string ExportSolutions(List<long> ids, bool ignoreInactive, out MemoryStream ms)
        {
            // For ids {4, 7} this gives "4,7", which goes directly into the IN clauses of
            // GetSolutions and GetStages.
            string solutionIdsString = string.Join(",", ids);

            Log.GetLog().Debug("Entering ExportSolutions, ids: " + solutionIdsString);
            // Set before the try so the out parameter has a value on the error path, where the
            // stream is never created.
            ms = null;

            string errorMessage = "";
            try
            {
                // GetStages below receives the original ID string, not the IDs of the rows
                // returned here, so the Active filter on solutions does not narrow which stages
                // are exported.
                string solutionsJSON = GetSolutions(solutionIdsString, ignoreInactive);
                string stageIDsString;
                // stageIDsString is the input for the stage view, stage statistic and stage type
                // queries that follow.
                string stageJSON = GetStages(solutionIdsString, out stageIDsString);
                Dictionary<long, ABStageView> viewIDsDic;
                // viewIDsDic starts with the ViewIDs of the stage views. GetStatistics adds more
                // keys before GetViews reads them, so GetViews has to run after GetStatistics.
                string stageViewJSON = GetStageViews(stageIDsString, out viewIDsDic);
                string statisticIDsString;
                string stageStatisticJSON = GetStageStatistics(stageIDsString, out statisticIDsString);
                // Because statisticIDsString comes from every stage statistic row, the Active
                // filter here only limits which statistics and which of their views are exported.
                string statisticsJSON = GetStatistics(statisticIDsString, ref viewIDsDic, ignoreInactive);
                string viewsJSON = GetViews(viewIDsDic, ignoreInactive);
                string templatesString;
                // templatesString holds the TemplateIDs of the stage types and is the starting ID
                // list for every template-level query below.
                string stageTypesJSON = GetStageTypes(stageIDsString, out templatesString);
                // Passed by ref, so this call may change the template ID string used by every
                // later template query; it must stay before GetTemplates.
                string templateSubTypesJSON = GetTemplateSubTypes(ref templatesString);
                string templatesJSON = GetTemplates(templatesString, ignoreInactive);
                string fieldIDsString;
                // fieldIDsString is built from the template field rows after the Enabled filter.
                // The field, lookup value, field list and numerator queries therefore only see
                // fields that passed it.
                string templateFieldsJSON = GetTemplateFields(templatesString, out fieldIDsString, ignoreInactive);
                string fieldsJSON = GetFields(fieldIDsString);
                string fieldDefaultsJSON = GetFieldDefaults(templatesString);
                string lookupValuesJSON = GetLookupValues(fieldIDsString, ignoreInactive);
                string listIDsString;
                // listIDsString drives both GetLists and GetListValues.
                string fieldListsJSON = GetFieldsList(fieldIDsString, out listIDsString);
                string listsJSON = GetLists(listIDsString, ignoreInactive);
                string listValuesJSON = GetListValues(listIDsString);
                string numeratorsJSON = GetNumerators(fieldIDsString);
                string templateAttachmentIDsString;
                // templateAttachmentIDsString starts with the IDs from the template attachments
                // and is passed by ref through the preview and notification steps before
                // GetAttachments reads it, so these four calls must keep this order.
                string templateAttachmentsJSON = GetTemplateAttachments(templatesString, out templateAttachmentIDsString);
                string previewAttachmentsJSON = GetPreviewAttachments(templatesString, ref templateAttachmentIDsString);
                string notAttachmentsJSON = GetNotificationAttachments(templatesString, ref templateAttachmentIDsString);
                string attachmentsJSON = GetAttachments(templateAttachmentIDsString);
                string templateExistingSubTypesJSON = GetTemplateExistingSubTypes(templatesString);
                // These two queries take no IDs, so their output does not depend on the selected
                // solutions.
                string existingCustomFieldsJSON = GetExistingCustomFields();
                string existingLookupValuesJSON = GetExistingLookupValues();
                string templateSystemFieldsJSON = GetTemplateSystemFields(templatesString, ignoreInactive);
                string fieldsLabelsJSON = GetFieldsLabels(templatesString, ignoreInactive);
                string customTabsJSON = GetCustomTabs(templatesString, ignoreInactive);
                string calculatedFieldsRelationsJSON = CalculatedFieldsRelations(templatesString, ignoreInactive);

                string tempPath = GetTempFolder();
                // The archive path is the folder path with .zip appended, so the archive is
                // written beside the folder, not inside it. ZipFile.CreateFromDirectory throws if
                // a file already exists at that path, which sends control to the catch below.
                string zipPath = tempPath + ".zip";

                Log.GetLog().Debug("writing JSON files to temp folder: " + tempPath);
                // Each JSON string becomes one file, and its name becomes the entry name inside
                // the archive. The paths are joined with a backslash.
                System.IO.File.WriteAllText(tempPath + @"\Solutions.json", solutionsJSON);
                System.IO.File.WriteAllText(tempPath + @"\Stages.json", stageJSON);
                System.IO.File.WriteAllText(tempPath + @"\StageViews.json", stageViewJSON);
                System.IO.File.WriteAllText(tempPath + @"\StageStatistics.json", stageStatisticJSON);
                System.IO.File.WriteAllText(tempPath + @"\Statistics.json", statisticsJSON);
                System.IO.File.WriteAllText(tempPath + @"\Views.json", viewsJSON);
                System.IO.File.WriteAllText(tempPath + @"\StageTypes.json", stageTypesJSON);
                System.IO.File.WriteAllText(tempPath + @"\Templates.json", templatesJSON);
                System.IO.File.WriteAllText(tempPath + @"\TemplateFields.json", templateFieldsJSON);
                System.IO.File.WriteAllText(tempPath + @"\Fields.json", fieldsJSON);
                System.IO.File.WriteAllText(tempPath + @"\FieldDefaults.json", fieldDefaultsJSON);
                System.IO.File.WriteAllText(tempPath + @"\LookupValues.json", lookupValuesJSON);
                System.IO.File.WriteAllText(tempPath + @"\FieldLists.json", fieldListsJSON);
                System.IO.File.WriteAllText(tempPath + @"\Lists.json", listsJSON);
                System.IO.File.WriteAllText(tempPath + @"\ListValues.json", listValuesJSON);
                System.IO.File.WriteAllText(tempPath + @"\Numerators.json", numeratorsJSON);
                System.IO.File.WriteAllText(tempPath + @"\TemplateAttachments.json", templateAttachmentsJSON);
                System.IO.File.WriteAllText(tempPath + @"\PreviewAttachments.json", previewAttachmentsJSON);
                System.IO.File.WriteAllText(tempPath + @"\NotificationAttachments.json", notAttachmentsJSON);
                System.IO.File.WriteAllText(tempPath + @"\Attachments.json", attachmentsJSON);
                System.IO.File.WriteAllText(tempPath + @"\TemplateSubTypes.json", templateSubTypesJSON);
                System.IO.File.WriteAllText(tempPath + @"\TemplateExistingSubTypes.json", templateExistingSubTypesJSON);
                System.IO.File.WriteAllText(tempPath + @"\ExistingCustomFields.json", existingCustomFieldsJSON);
                System.IO.File.WriteAllText(tempPath + @"\ExistingLookupValues.json", existingLookupValuesJSON);
                System.IO.File.WriteAllText(tempPath + @"\TemplateSystemFields.json", templateSystemFieldsJSON);
                System.IO.File.WriteAllText(tempPath + @"\FieldsLabels.json", fieldsLabelsJSON);
                System.IO.File.WriteAllText(tempPath + @"\CustomTabs.json", customTabsJSON);
                System.IO.File.WriteAllText(tempPath + @"\CalculatedFieldsRelations.json", calculatedFieldsRelationsJSON);

                // This two-argument overload stores the folder's files at the root of the archive,
                // without the folder name as a prefix.
                ZipFile.CreateFromDirectory(tempPath, zipPath);

                // The whole archive is read into memory. A MemoryStream built over a byte array
                // starts at position 0, ready for the caller to read.
                byte[] bytes = File.ReadAllBytes(zipPath);
                ms = new MemoryStream(bytes);
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Error in ExportSolutions", ex);
                // Only the message is returned to the caller; the full exception, with its stack
                // trace, goes to the log.
                errorMessage = ex.Message;
            }

            Log.GetLog().Debug("Exiting ExportSolutions, error: " + errorMessage);
            return errorMessage;
        }

        /// <summary>
        /// Returns the JSON of the ABSolutions rows whose SolutionID is in the list. When
        /// ignoreInactive is true, only rows with Active = 1 are included.
        /// </summary>
        private string GetSolutions(string solutionIdsString, bool ignoreInactive)
        {
            Log.GetLog().Debug("Entering GetSolutions");
            Database db = GetDB(false);

            // An empty IN () list is invalid SQL, so -1 is used instead, and the query then
            // matches only rows whose ID equals -1. Every ID-driven query in this class that
            // substitutes -1 does so for the same reason.
            if (string.IsNullOrEmpty(solutionIdsString))
            {
                solutionIdsString = "-1";
            }

            string sql = "SELECT * FROM ABSolutions WHERE SolutionID IN (" + solutionIdsString + ")";
            if (ignoreInactive)
            {
                sql += " AND Active = 1";
            }

            Log.GetLog().Debug("Fetching solutions, running query: " + sql);
            List<ABSolution> solutions = db.Fetch<ABSolution>(sql);

            string json = JSONHelper.ToJSON(solutions);
            Log.GetLog().Debug("Exiting GetSolutions");
            return json;
        }

        /// <summary>
        /// Returns the JSON of every stage of the given solutions and, through stageIDsString,
        /// their StageIDs. No rows gives an empty string, which the next queries turn into -1.
        /// </summary>
        private string GetStages(string solutionIdsString, out string stageIDsString)
        {
            Log.GetLog().Debug("Entering GetStages");
            Database db = GetDB(false);

            if (string.IsNullOrEmpty(solutionIdsString))
            {
                solutionIdsString = "-1";
            }

            string sql = "SELECT * FROM ABStages WHERE SolutionID IN (" + solutionIdsString + ")";

            Log.GetLog().Debug("Fetching stages, running query: " + sql);
            List<ABStage> stages = db.Fetch<ABStage>(sql);

            string json = JSONHelper.ToJSON(stages);

            // For stages 10 and 11 this yields "10,11".
            stageIDsString = string.Join(",", stages.Select(s => s.StageID));

            Log.GetLog().Debug("Exiting GetStages");
            return json;
        }

        /// <summary>
        /// Returns the JSON of stage view rows, keeping one row per ViewID. viewDic maps each
        /// ViewID to the first stage view row seen with that ID, and GetStatistics later adds more
        /// keys to it.
        /// </summary>
        private string GetStageViews(string stageIDsString, out Dictionary<long, ABStageView> viewDic)
        {
            Log.GetLog().Debug("Entering GetStageViews");

            Database db = GetDB(false);

            if (string.IsNullOrEmpty(stageIDsString))
            {
                stageIDsString = "-1";
            }

            string sql = "SELECT * FROM ABStageViews WHERE StageID IN (" + stageIDsString + ")";

            Log.GetLog().Debug("Fetching stage views, running query: " + sql);
            List<ABStageView> views = db.Fetch<ABStageView>(sql);
            List<ABStageView> tempList = new List<ABStageView>();
            viewDic = new Dictionary<long, ABStageView>();

            foreach (ABStageView v in views)
            {
                // Rows (StageID 5, ViewID 9) and (StageID 6, ViewID 9) keep only the first one in
                // both the dictionary and the JSON, so a view shared by two stages is exported
                // with one stage link.
                if (!viewDic.ContainsKey(v.ViewID))
                {
                    viewDic.Add(v.ViewID, v);
                    tempList.Add(v);
                }
            }

            string json = JSONHelper.ToJSON(tempList);

            Log.GetLog().Debug("Exiting GetStageViews");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the stage-to-statistic links for the stages and, through
        /// statisticIDsString, their StatisticIDs, which may repeat if stages share a statistic.
        /// </summary>
        private string GetStageStatistics(string stageIDsString, out string statisticIDsString)
        {
            Log.GetLog().Debug("Entering GetStageStatistics");
            Database db = GetDB(false);

            if (string.IsNullOrEmpty(stageIDsString))
            {
                stageIDsString = "-1";
            }

            string sql = "SELECT * FROM ABStageStatistics WHERE StageID IN (" + stageIDsString + ")";

            Log.GetLog().Debug("Fetching stage statistics, running query: " + sql);
            List<ABStageStatistic> stageStatistics = db.Fetch<ABStageStatistic>(sql);

            string json = JSONHelper.ToJSON(stageStatistics);

            statisticIDsString = string.Join(",", stageStatistics.Select(s => s.StatisticID));

            Log.GetLog().Debug("Exiting GetStageStatistics");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the statistics and adds to viewDic every view that a statistic
        /// references, both its ViewID and any IDs listed in SeriesField. New keys get a null
        /// value, and existing keys are left unchanged.
        /// </summary>
        private string GetStatistics(string statisticIDsString, ref Dictionary<long, ABStageView> viewDic, bool ignoreInactive)
        {
            Log.GetLog().Debug("Entering GetStatistics");
            Database db = GetDB(false);

            if (string.IsNullOrEmpty(statisticIDsString))
            {
                statisticIDsString = "-1";
            }

            string sql = "SELECT * FROM ABStatistics WHERE StatisticID IN (" + statisticIDsString + ")";
            if (ignoreInactive)
            {
                sql += " AND Active = 1";
            }

            Log.GetLog().Debug("Fetching statistics, running query: " + sql);
            List<ABStatistic> statistics = db.Fetch<ABStatistic>(sql);

            // The JSON is built before the loop; the loop only changes viewDic, not the exported
            // statistics.
            string json = JSONHelper.ToJSON(statistics);

            foreach (ABStatistic s in statistics)
            {
                if (!viewDic.ContainsKey(s.ViewID))
                {
                    // A null value marks a view found only through a statistic. GetViews reads
                    // only the keys, so null values are never dereferenced there.
                    viewDic.Add(s.ViewID, null);
                }

                // For SeriesField "View_12,13,,x", the text after the prefix is "12,13,,x". The
                // split drops the empty piece and gives "12", "13" and "x". TryParse then adds 12
                // and 13 and skips "x".
                if (!string.IsNullOrEmpty(s.SeriesField) && s.SeriesField.StartsWith("View_"))
                {
                    List<string> viewIDStrings = s.SeriesField.Substring("View_".Length).Split(
                        new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    foreach (string vs in viewIDStrings)
                    {
                        long viewID;
                        if (long.TryParse(vs, out viewID))
                        {
                            if (!viewDic.ContainsKey(viewID))
                            {
                                viewDic.Add(viewID, null);
                            }
                        }
                    }
                }
            }

            Log.GetLog().Debug("Exiting GetStatistics");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the ABViews rows for every key collected in viewDic by GetStageViews
        /// and GetStatistics. When ignoreInactive is true, only rows with Active = 1 are included.
        /// </summary>
        private string GetViews(Dictionary<long, ABStageView> viewDic, bool ignoreInactive)
        {
            Log.GetLog().Debug("Entering GetViews");
            Database db = GetDB(false);

            // Keys 9, 12 and 13 give "9,12,13". No keys give an empty string, which becomes -1
            // below.
            string viewIDsString = string.Join(",", viewDic.Keys);
            if (string.IsNullOrEmpty(viewIDsString))
            {
                viewIDsString = "-1";
            }

            string sql = "SELECT * FROM ABViews WHERE ViewID IN (" + viewIDsString + ")";
            if (ignoreInactive)
            {
                sql += " AND Active = 1";
            }

            Log.GetLog().Debug("Fetching views, running query: " + sql);
            List<ABView> views = db.Fetch<ABView>(sql);

            string json = JSONHelper.ToJSON(views);

            Log.GetLog().Debug("Exiting GetViews");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the stage types of the given stages. stageTypesString receives the
        /// TemplateID of each row, keeping duplicates; a repeated ID in an IN list matches the same
        /// rows once.
        /// </summary>
        private string GetStageTypes(string stageIDsString, out string stageTypesString)
        {
            Log.GetLog().Debug("Entering GetStageTypes");
            Database db = GetDB(false);

            if (string.IsNullOrEmpty(stageIDsString))
            {
                stageIDsString = "-1";
            }

            string sql = "SELECT * FROM ABStageTypes WHERE StageID IN (" + stageIDsString + ")";

            Log.GetLog().Debug("Fetching views, running query: " + sql);
            List<ABStageType> stageTypes = db.Fetch<ABStageType>(sql);

            string json = JSONHelper.ToJSON(stageTypes);

            // Stage types with TemplateIDs 3, 3 and 8 yield "3,3,8".
            stageTypesString = string.Join(",", stageTypes.Select(st => st.TemplateID));

            Log.GetLog().Debug("Exiting GetStageTypes");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the ABTemplates rows for the IDs. With ignoreInactive, Disabled = 0
        /// is the filter. The template ID string itself is not narrowed here, so the other template
        /// queries apply their own filters or joins.
        /// </summary>
        private string GetTemplates(string templatesString, bool ignoreInactive)
        {
            Log.GetLog().Debug("Entering GetTemplates");
            Database db = GetDB(false);

            if (string.IsNullOrEmpty(templatesString))
            {
                templatesString = "-1";
            }
            
            string sql = "SELECT * FROM ABTemplates WHERE TemplateID IN (" + templatesString + ")";
            if (ignoreInactive)
            {
                sql += " AND Disabled = 0";
            }

            Log.GetLog().Debug("Fetching templates, running query: " + sql);
            List<ABTemplate> templates = db.Fetch<ABTemplate>(sql);

            string json = JSONHelper.ToJSON(templates);

            Log.GetLog().Debug("Exiting GetTemplates");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the system field rows for the templates. With ignoreInactive, the
        /// inner join to ABTemplates drops rows whose template is disabled or has no template row.
        /// </summary>
        private string GetTemplateSystemFields(string templatesString, bool ignoreInactive)
        {
            Log.GetLog().Debug("Entering GetTemplateSystemFields");
            Database db = GetDB(false);

            if (string.IsNullOrEmpty(templatesString))
            {
                templatesString = "-1";
            }

            string sql = "SELECT TSF.* FROM ABTemplateSystemFields TSF";

            if(ignoreInactive)
            {
                sql += " INNER JOIN ABTemplates T ON T.TemplateID = TSF.TemplateID AND T.Disabled = 0";
            }

            // The WHERE clause is appended after the optional JOIN because SQL requires joins to
            // come before WHERE.
            sql += " WHERE TSF.TemplateID IN (" + templatesString + ")";

            Log.GetLog().Debug("Fetching template system fields, running query: " + sql);
            List<ABTemplateSystemField> templateSystemFields = db.Fetch<ABTemplateSystemField>(sql);

            string json = JSONHelper.ToJSON(templateSystemFields);

            Log.GetLog().Debug("Exiting GetTemplateSystemFields");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the field label rows. With ignoreInactive, a label is kept only if
        /// its template is not disabled and the same field is enabled on the same template. The
        /// second join matches on both TemplateID and FieldID for this reason.
        /// </summary>
        private string GetFieldsLabels(string templatesString, bool ignoreInactive)
        {
            Log.GetLog().Debug("Entering GetFieldsLabels");

            Database db = GetDB(false);

            string sql = "SELECT FL.* FROM ABFieldsLabels FL";

            if(ignoreInactive)
            {
                sql += @"
INNER JOIN ABTemplates T ON T.TemplateID = FL.TemplateID AND T.Disabled = 0
INNER JOIN ABTemplateFields TF ON TF.TemplateID = FL.TemplateID AND TF.FieldID = FL.FieldID AND TF.Enabled = 1";
            }

            if (!string.IsNullOrEmpty(templatesString))
            {
                sql += " WHERE FL.TemplateID IN( " + templatesString + " )";
            }

            Log.GetLog().Debug("Fetching fields labels, running query: " + sql);
            List<ABFieldsLabel> fieldsLabels = db.Fetch<ABFieldsLabel>(sql);

            string json = JSONHelper.ToJSON(fieldsLabels);

            Log.GetLog().Debug("Exiting GetFieldsLabels");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the custom tab rows for the templates. With ignoreInactive, it keeps
        /// only tabs whose template joins with Disabled = 0.
        /// </summary>
        private string GetCustomTabs(string templatesString, bool ignoreInactive)
        {
            Log.GetLog().Debug("Entering GetCustomTabs");
            Database db = GetDB(false);

            string sql = "SELECT CT.* FROM ABCustomTabs CT";

            if (ignoreInactive)
            {
                sql += " INNER JOIN ABTemplates T ON T.TemplateID = CT.TemplateID AND Disabled = 0";
            }

            if (!string.IsNullOrEmpty(templatesString))
            {
                sql += " WHERE CT.TemplateID IN( " + templatesString + " )";
            }

            Log.GetLog().Debug("Fetching custom tabs, running query: " + sql);
            List<ABCustomTab> customTabs = db.Fetch<ABCustomTab>(sql);

            string json = JSONHelper.ToJSON(customTabs);

            Log.GetLog().Debug("Exiting GetCustomTabs");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the calculated field relation rows for the templates. It follows the
        /// same pattern as GetTemplateSystemFields: -1 for an empty list, an optional join that
        /// excludes disabled templates, then the WHERE clause.
        /// </summary>
        private string CalculatedFieldsRelations(string templatesString, bool ignoreInactive)
        {
            Log.GetLog().Debug("Entering CalculatedFieldsRelations");
            Database db = GetDB(false);

            if (string.IsNullOrEmpty(templatesString))
            {
                templatesString = "-1";
            }

            string sql = "SELECT CFR.* FROM ABCalculatedFieldsRelations CFR";

            if (ignoreInactive)
            {
                sql += " INNER JOIN ABTEmplates T ON T.TemplateID = CFR.TemplateID AND T.Disabled = 0";
            }

            sql += " WHERE CFR.TemplateID IN (" + templatesString + ")";

            Log.GetLog().Debug("Fetching calculated fields relations, running query: " + sql);
            List<ABCalculatedFieldsRelation> calculatedFieldsRelations = db.Fetch<ABCalculatedFieldsRelation>(sql);

            string json = JSONHelper.ToJSON(calculatedFieldsRelations);

            Log.GetLog().Debug("Exiting CalculatedFieldsRelations");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the template-to-field rows and, through fieldIDsString, their
        /// FieldIDs. With ignoreInactive, only rows with Enabled = 1 are kept, so their FieldIDs
        /// are the only ones passed on.
        /// </summary>
        private string GetTemplateFields(string templatesString, out string fieldIDsString, bool ignoreInactive)
        {
            Log.GetLog().Debug("Entering GetTemplateFields");
            Database db = GetDB(false);

            if (string.IsNullOrEmpty(templatesString))
            {
                templatesString = "-1";
            }

            string sql = "SELECT * FROM ABTemplateFields WHERE TemplateID IN (" + templatesString + ")";
            if (ignoreInactive)
            {
                sql += " AND Enabled = 1";
            }

            Log.GetLog().Debug("Fetching template fields, running query: " + sql);
            List<ABTemplateField> templateFields = db.Fetch<ABTemplateField>(sql);

            string json = JSONHelper.ToJSON(templateFields);

            // Template fields with FieldIDs 20, 21 and 20 yield "20,21,20", because a field used
            // by two templates appears twice.
            fieldIDsString = string.Join(",", templateFields.Select(tf => tf.FieldID));

            Log.GetLog().Debug("Exiting GetTemplateFields");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the ABFields rows for the field IDs. No active filter is applied
        /// here; the Enabled filter in GetTemplateFields has already decided which IDs arrive.
        /// </summary>
        private string GetFields(string fieldIDsString)
        {
            Log.GetLog().Debug("Entering GetFields");
            Database db = GetDB(false);

            if (string.IsNullOrEmpty(fieldIDsString))
            {
                fieldIDsString = "-1";
            }

            string sql = "SELECT * FROM ABFields WHERE FieldID IN (" + fieldIDsString + ")";

            Log.GetLog().Debug("Fetching fields, running query: " + sql);
            List<ABField> fields = db.Fetch<ABField>(sql);

            string json = JSONHelper.ToJSON(fields);

            Log.GetLog().Debug("Exiting GetFields");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the field default rows for the templates. The ID filter sits inside
        /// the inner join condition, which for an inner join selects the same rows as a WHERE
        /// clause. It also drops defaults that have no matching template row. ignoreInactive is not
        /// applied.
        /// </summary>
        private string GetFieldDefaults(string templatesString)
        {
            Log.GetLog().Debug("Entering GetFieldDefaults");
            Database db = GetDB(false);

            if (string.IsNullOrEmpty(templatesString))
            {
                templatesString = "-1";
            }

            string sql = @"SELECT FD.* 
FROM ABFieldsDefaults FD
INNER JOIN ABTemplates T ON T.TemplateID = FD.TemplateID AND T.TemplateID IN (" + templatesString + ")";

            Log.GetLog().Debug("Fetching field defaults, running query: " + sql);
            List<ABFieldsDefault> fieldDefaults = db.Fetch<ABFieldsDefault>(sql);

            string json = JSONHelper.ToJSON(fieldDefaults);

            Log.GetLog().Debug("Exiting GetFieldDefaults");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the lookup values of the fields. With ignoreInactive, only rows with
        /// Enabled = 1 are included.
        /// </summary>
        private string GetLookupValues(string fieldIDsString, bool ignoreInactive)
        {
            Log.GetLog().Debug("Entering GetLookupValues");
            Database db = GetDB(false);

            if (string.IsNullOrEmpty(fieldIDsString))
            {
                fieldIDsString = "-1";
            }

            string sql = "SELECT * FROM ABLookupValues WHERE FieldID IN (" + fieldIDsString + ")";
            if (ignoreInactive)
            {
                sql += " AND Enabled = 1";
            }

            Log.GetLog().Debug("Fetching lookup values, running query: " + sql);
            List<ABLookupValue> lookupValues = db.Fetch<ABLookupValue>(sql);

            string json = JSONHelper.ToJSON(lookupValues);

            Log.GetLog().Debug("Exiting GetLookupValues");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the field-to-list links and, through listIDsString, their ListIDs.
        /// </summary>
        private string GetFieldsList(string fieldIDsString, out string listIDsString)
        {
            Log.GetLog().Debug("Entering GetFieldsList");
            Database db = GetDB(false);

            if (string.IsNullOrEmpty(fieldIDsString))
            {
                fieldIDsString = "-1";
            }

            string sql = "SELECT * FROM ABFieldList WHERE FieldID IN (" + fieldIDsString + ")";

            Log.GetLog().Debug("Fetching field lists, running query: " + sql);
            List<ABFieldList> fieldLists = db.Fetch<ABFieldList>(sql);

            string json = JSONHelper.ToJSON(fieldLists);

            // Two fields using list 3 give "3,3"; the repeat is harmless in the IN clauses of
            // GetLists and GetListValues.
            listIDsString = string.Join(",", fieldLists.Select(x => x.ListID));

            Log.GetLog().Debug("Exiting GetFieldsList");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the ABLists rows for the list IDs. With ignoreInactive, only rows
        /// with Enabled = 1 are included.
        /// </summary>
        private string GetLists(string listIDString, bool ignoreInactive)
        {
            Log.GetLog().Debug("Entering GetLists");
            Database db = GetDB(false);

            if (string.IsNullOrEmpty(listIDString))
            {
                listIDString = "-1";
            }

            string sql = "SELECT * FROM ABLists WHERE ListID IN (" + listIDString + ")";
            if (ignoreInactive)
            {
                sql += " AND Enabled = 1";
            }

            Log.GetLog().Debug("Fetching lists, running query: " + sql);
            List<ABList> lists = db.Fetch<ABList>(sql);

            string json = JSONHelper.ToJSON(lists);

            Log.GetLog().Debug("Exiting GetLists");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the values of the lists. The IDs come from the field lists, not from
        /// the rows GetLists returned, so the Enabled filter there does not narrow these values.
        /// </summary>
        private string GetListValues(string listIDString)
        {
            Log.GetLog().Debug("Entering GetListValues");
            Database db = GetDB(false);

            if (string.IsNullOrEmpty(listIDString))
            {
                listIDString = "-1";
            }

            string sql = "SELECT * FROM ABListValues WHERE ListID IN (" + listIDString + ")";

            Log.GetLog().Debug("Fetching list values, running query: " + sql);
            List<ABListValue> listValues = db.Fetch<ABListValue>(sql);

            string json = JSONHelper.ToJSON(listValues);

            Log.GetLog().Debug("Exiting GetListValues");
            return json;
        }

        /// <summary>
        /// Returns the JSON of the numerator rows attached to the fields, with no active filter.
        /// </summary>
        private string GetNumerators(string fieldIDsString)
        {
            Log.GetLog().Debug("Entering GetNumerators");
            Database db = GetDB(false);

            if (string.IsNullOrEmpty(fieldIDsString))
            {
                fieldIDsString = "-1";
            }

            string sql = "SELECT * FROM ABNumerators WHERE FieldID IN (" + fieldIDsString + ")";

            Log.GetLog().Debug("Fetching numerators, running query: " + sql);
            List<ABNumerator> numerators = db.Fetch<ABNumerator>(sql);

            string json = JSONHelper.ToJSON(numerators);

            Log.GetLog().Debug("Exiting GetNumerators");
            return json;
        }
    }
}
