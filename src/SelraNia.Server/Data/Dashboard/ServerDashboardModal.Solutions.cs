/*
 * Loads and saves the stages of solutions for the server dashboard, along with solution activation
 * and per-principal solution rights. On load, GetSolutionStagesDic groups stage types, views and
 * statistics by stage and then groups the resulting StageItem objects by solution, turning stored
 * dashboard JSON into DashboardItem objects. Older layouts with upper and lower screen lists are
 * mapped onto the grid by ConvertOldDashboardObjectToNew. On save, SaveSolution writes the
 * solution row first, then its stages and then its rights, and finally reads the solution back.
 * SaveSolutionStages renumbers the stages, removes dropped ones, upserts the rest and hands the
 * linked views, statistics and types to the SaveStages helpers before UpdateViewsAndStatistics
 * sets the solution-only flags.
 */
using SelraNia.Common.Logging;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Forms;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using NetSqlAzMan.Interfaces;
using Newtonsoft.Json;
using NPoco;
using fastJSON;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Mail;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {
        #region Private Methods
        /// <summary>
        /// Returns the stages keyed by SolutionID, each built from the flat stage, type, view and
        /// statistic rows passed in. Only solutions that have at least one stage get a key. Every
        /// ID list must hold distinct values, because ToDictionary throws on a duplicate key.
        /// </summary>
        private Dictionary<long, List<StageItem>> GetSolutionStagesDic(List<ABStage> stages, List<ABStageType> stageTypes, List<long> tasks, List<long> meetings, List<ABStageView> stageViews, List<ABStageStatistic> stageStatistics, List<long> solutionOnlyViews, List<long> solutionOnlyStatistics)
        {
            Log.Debug("Entering GetSolutionStagesDic");
            Dictionary<long, List<long>> tasksDic = new Dictionary<long, List<long>>();
            Dictionary<long, List<long>> meetingsDic = new Dictionary<long, List<long>>();
            Dictionary<long, List<StageViewItem>> viewsDic = new Dictionary<long, List<StageViewItem>>();
            Dictionary<long, List<StageViewItem>> statisticsDic = new Dictionary<long, List<StageViewItem>>();
            Dictionary<long, List<StageItem>> solutionStagesDic = new Dictionary<long, List<StageItem>>();
            // These maps are only used for fast ContainsKey lookups, so each ID maps to itself.
            Dictionary<long, long> tasksMap = tasks.ToDictionary(t => t, t => t);
            Dictionary<long, long> meetingsMap = meetings.ToDictionary(m => m, m => m);
            Dictionary<long, long> solutionOnlyViewsMap = solutionOnlyViews.ToDictionary(v => v, v => v);
            Dictionary<long, long> solutionOnlyStatisticsMap = solutionOnlyStatistics.ToDictionary(s => s, s => s);
            Dictionary<long, long> defaultViews = new Dictionary<long, long>();
            Dictionary<long, long> defaultStatistics = new Dictionary<long, long>();

            // A stage type whose TemplateID appears in tasks is filed under that stage's tasks,
            // and one appearing in meetings is filed under its meetings. SaveSolutionStages stores
            // the generic entries as -1 and -2, and this loop maps them back to 0.
            foreach (ABStageType type in stageTypes)
            {
                if (tasksMap.ContainsKey(type.TemplateID))
                {
                    // Each type's TemplateID is rewritten in place before the meetings check below
                    // runs.
                    if (type.TemplateID == -1)
                    {
                        type.TemplateID = 0;
                    }
                    if (!tasksDic.ContainsKey(type.StageID))
                    {
                        tasksDic[type.StageID] = new List<long>();
                    }
                    tasksDic[type.StageID].Add(type.TemplateID);
                }
                if (meetingsMap.ContainsKey(type.TemplateID))
                {
                    if (type.TemplateID == -2)
                    {
                        type.TemplateID = 0;
                    }
                    if (!meetingsDic.ContainsKey(type.StageID))
                    {
                        meetingsDic[type.StageID] = new List<long>();
                    }
                    meetingsDic[type.StageID].Add(type.TemplateID);
                }
            }

            foreach (ABStageView view in stageViews)
            {
                if (!viewsDic.ContainsKey(view.StageID))
                {
                    viewsDic[view.StageID] = new List<StageViewItem>();
                }
                viewsDic[view.StageID].Add(new StageViewItem { ID = view.ViewID, IsSolutionsOnly = solutionOnlyViewsMap.ContainsKey(view.ViewID) });
                // IsDefault is nullable, so null counts as not default. If several views of a
                // stage are flagged as default, the last one read wins.
                if (view.IsDefault != null)
                {
                    if ((bool)view.IsDefault)
                    {
                        defaultViews[view.StageID] = view.ViewID;
                    }
                }
            }

            foreach (ABStageStatistic statistic in stageStatistics)
            {
                if (!statisticsDic.ContainsKey(statistic.StageID))
                {
                    statisticsDic[statistic.StageID] = new List<StageViewItem>();
                }
                statisticsDic[statistic.StageID].Add(new StageViewItem { ID = statistic.StatisticID, IsSolutionsOnly = solutionOnlyStatisticsMap.ContainsKey(statistic.StatisticID) });
                // Handled like the default views above: a null flag is ignored and the last
                // statistic flagged as default wins for its stage.
                if (statistic.IsDefault != null)
                {
                    if ((bool)statistic.IsDefault)
                    {
                        defaultStatistics[statistic.StageID] = statistic.StatisticID;
                    }
                }
            }

            foreach (ABStage stage in stages)
            {
                if (!solutionStagesDic.ContainsKey(stage.SolutionID))
                {
                    solutionStagesDic[stage.SolutionID] = new List<StageItem>();
                }
                // The default view is loaded for the current principal only so its query can be
                // carried on the stage.
                Shared.Web.Common.Entities.Views.QueryItem queryDefaultView = defaultViews.ContainsKey(stage.StageID) ? GetView(((PrincipalBase)SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.GetPrincipal()).PrincipalID, defaultViews[stage.StageID]).Query : null;
                if (queryDefaultView != null) {
                    // A default view whose query has no filters is treated as having no query at
                    // all.
                    if (queryDefaultView.Filters == null || queryDefaultView.Filters.Count == 0) {
                        queryDefaultView = null;
                    }
                }
                // Missing defaults become -1, and a stage with no types, views or statistics gets
                // empty lists instead of null.
                StageItem stageItem = new StageItem
                {
                    CreatedBy = stage.CreatedBy,
                    CreatedOn = stage.CreatedOn,
                    DefaultStatisticID = defaultStatistics.ContainsKey(stage.StageID) ? defaultStatistics[stage.StageID] : -1,
                    DefaultViewID = defaultViews.ContainsKey(stage.StageID) ? defaultViews[stage.StageID] : -1,
                    QueryDefaultView = queryDefaultView,
                    Description = stage.Description,
                    Display = (DisplayEnum)stage.Display,
                    Meetings = meetingsDic.ContainsKey(stage.StageID) ? meetingsDic[stage.StageID] : new List<long>(),
                    Tasks = tasksDic.ContainsKey(stage.StageID) ? tasksDic[stage.StageID] : new List<long>(),
                    Name = stage.Name,
                    Lang = stage.Lang,
                    SortOrder = stage.SortOrder,
                    StageID = stage.StageID,
                    Statistics = statisticsDic.ContainsKey(stage.StageID) ? statisticsDic[stage.StageID] : new List<StageViewItem>(),
                    Views = viewsDic.ContainsKey(stage.StageID) ? viewsDic[stage.StageID] : new List<StageViewItem>(),
                    IsDefault = stage.IsDefault
                };
                DashboardItem dashboard = null;
                if (stage.Dashboard != null)
                {
                    try
                    {
                        dashboard = stage.Dashboard.ToObject<DashboardItem>();
                        // JSON in the old format can still deserialize without error into a
                        // DashboardItem with null Screens. The UpperScreen/LowerScreen markers are
                        // what identify such a layout so it can be converted.
                        if (dashboard != null && dashboard.Screens == null)
                        {
                            if (stage.Dashboard.Contains("UpperScreen") || stage.Dashboard.Contains("LowerScreen"))
                            {
                                // The type name embedded in the JSON is swapped so the same text
                                // deserializes as an OldDashboardItem. This also changes
                                // stage.Dashboard on the passed-in entity.
                                stage.Dashboard = stage.Dashboard.Replace("SelraNia.Shared.Web.Common.Entities.DashboardItem", "SelraNia.Shared.Web.Common.Entities.OldDashboardItem");
                                OldDashboardItem oldDashboard = stage.Dashboard.ToObject<OldDashboardItem>();
                                dashboard = ConvertOldDashboardObjectToNew(oldDashboard);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // This is the fallback for JSON that could not be read as a DashboardItem
                        // at all: it is tried once more as the old entity.
                        Log.DebugFormat("Error converting json: {0} to DashboardItem object, trying to parse to old entity", stage.Dashboard);
                        try
                        {
                            stage.Dashboard = stage.Dashboard.Replace("SelraNia.Shared.Web.Common.Entities.DashboardItem", "SelraNia.Shared.Web.Common.Entities.OldDashboardItem");
                            OldDashboardItem oldDashboard = stage.Dashboard.ToObject<OldDashboardItem>();
                            dashboard = ConvertOldDashboardObjectToNew(oldDashboard);
                        }
                        catch (Exception ex)
                        {
                            // If the retry also fails, the error is logged and the stage keeps
                            // whatever dashboard value was set before the exception. That value is
                            // null when the first parse failed.
                            Log.Error("Failed to convert old entity " + stage.Dashboard + " to new dashboard entity", ex);
                        }
                    }
                }
                stageItem.Dashboard = dashboard;
                solutionStagesDic[stage.SolutionID].Add(stageItem);
            }
            Log.Debug("Exiting GetSolutionStagesDic");
            return solutionStagesDic;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Lays the old upper and lower screen lists onto a grid of cells whose labels are a letter
        /// plus a digit, setting StartIndex and EndIndex on each screen. The screen objects taken
        /// from oldDashboard are changed and reused rather than copied. Screens whose ID or Type is
        /// not positive are dropped.
        /// </summary>
        public DashboardItem ConvertOldDashboardObjectToNew(OldDashboardItem oldDashboard)
        {
            DashboardItem newDashboard = new DashboardItem() { Name = oldDashboard.Name };
            newDashboard.Screens = new List<ScreenItem>();
            List<ScreenItem> upperScreens = oldDashboard.UpperScreen.Where(s => s.ID > 0 && s.Type > 0).ToList();
            List<ScreenItem> lowerScreens = oldDashboard.LowerScreen.Where(s => s.ID > 0 && s.Type > 0).ToList();
            string nextIndex = "A1";
            for (int i = 0; i < upperScreens.Count; i++)
            {
                ScreenItem upperScreen = upperScreens[i];
                upperScreen.StartIndex = nextIndex;
                // When there are no lower screens, upper screens end on row B so that they fill
                // the whole height. For example, a single upper screen with no lower screens spans
                // A1 to B3, while with lower screens present it spans A1 to A3.
                string endIndex = lowerScreens.Count == 0 ? "B" : "A";
                // The digit depends on how many screens are left. With three upper screens the
                // cells are A1, A2 and A3. With two, the first spans A1 to A2 and the last takes
                // A3. The last screen always ends on column 3 and sets the next start to B1.
                if (i + 1 == upperScreens.Count)
                {
                    endIndex += "3";
                    nextIndex = "B1";
                }
                else if (i + 2 == upperScreens.Count)
                {
                    endIndex += "2";
                    nextIndex = "A3";
                }
                else
                {
                    endIndex += "1";
                    nextIndex = "A2";
                }
                upperScreen.EndIndex = endIndex;
                newDashboard.Screens.Add(upperScreen);
            }
            // Lower screens start where the upper loop stopped: at B1 after any upper screens, or
            // at A1 if there were none. As an example, three lower screens get B1, B2 and B3, and
            // two get B1 to B2 and then B3.
            for (int i = 0; i < lowerScreens.Count; i++)
            {
                ScreenItem lowerScreen = lowerScreens[i];
                lowerScreen.StartIndex = nextIndex;
                string endIndex = "B";
                if (i + 1 == lowerScreens.Count)
                {
                    endIndex += "3";
                }
                else if (i + 2 == lowerScreens.Count)
                {
                    endIndex += "2";
                    nextIndex = "B3";
                }
                else
                {
                    endIndex += "1";
                    nextIndex = "B2";
                }
                lowerScreen.EndIndex = endIndex;
                newDashboard.Screens.Add(lowerScreen);
            }
            return newDashboard;
        }
        /// <summary>
        /// Activating a solution requires the add-solutions license, but deactivating one does not.
        /// The row is updated only for principals allowed into the admin console. For anyone else
        /// the call returns without an error and changes nothing.
        /// </summary>
        public void SetActiveSolution(long solutionID, bool isActive)
        {
            Log.Debug("Entering SetActiveSolution parameters are: solutionID: " + solutionID + ", isActive: " + isActive.ToString());

            bool hasLicense = LicenseLogic.HasAddSolutionsLicense();

            if (isActive && !hasLicense)
            {
                throw new LogicException(Common.Resources.Strings.NoLicenseToAddSolutions, ServerErrorCodes.NoLicenseToAdd);
            }

            PrincipalItem principal = SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.GetPrincipal();
            if (principal.IsAdminConsoleAllowed)
            {
                NPoco.Database db = GetDB(isLogEnabled: false);
                var solution = db.SingleById<ABSolution>(solutionID);
                solution.Active = isActive;
                db.Save(solution);
            }

            Log.Debug("Exiting SetActiveSolution");
        }
        /// <summary>
        /// The writes run in a fixed order: the solution row, then its stages, then its
        /// representative rights. The solution is then re-read by the ID that SaveSolutionItem
        /// returned. A null result is logged as a permissions failure and returned to the caller as
        /// null.
        /// </summary>
        public SolutionItem SaveSolution(SolutionItem solution)
        {
            Log.Debug("Entering SaveSolution parameters are: Solution name: " + solution.Name);
            SolutionItem rSolution = null;
            long ID = -1;
            try
            {
                PrincipalItem principal = SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.GetPrincipal();
                ID = principal.PrincipalID;
                long solutionID = SaveSolutionItem(ID, solution);
                SaveSolutionStages(ID, solution.Stages, solution);
                SaveSolutionRights(solution.SolutionID, (int)FormRights.Representative, solution.Rights);
                rSolution = GetSolutionByID(solutionID);
                if (rSolution == null)
                {
                    Log.Error("Save solution failed due to insufficient permissions for userID: " + ID);
                }
                // Feature usage is recorded with the JSON of the solution as it was submitted.
                FeatureLogic.Instance.LogFeatureUsage(FeatureCode.SaveSolution, ID, JSONHelper.ToJSON(solution));
            }
            catch (Exception ex)
            {

                // Any failure is first passed to the shared exception handler with the principal
                // ID, and is then rethrown to the caller.
                DashboardModal.Modal.handleException(ID, ex);
                throw ex;
            }
            Log.Debug("Exiting SaveSolution for solution ID: " + (rSolution?.SolutionID ?? -1));
            return rSolution;
        }
        /// <summary>
        /// Replaces the rights of one access level on a solution. First it deletes the solution's
        /// rows that either have this access right or belong to any listed principal, whatever
        /// their right. Then it inserts one row per listed principal with accessRight. Example:
        /// listing principals 5 and 7 also removes any other-right rows those two held. A null list
        /// is treated as empty, so every row with this access right is removed.
        /// </summary>
        public void SaveSolutionRights(long solutionID, int accessRight, List<SolutionRight> solutionRights)
        {
            solutionRights = solutionRights ?? new List<SolutionRight>();
            Log.Debug("Entering SaveSolutionRights parameters are: PrincipalIDs: " + String.Join(", ", solutionRights.Select(s => s.PrincipalID.ToString())));

            NPoco.Database db = WebModal.Modal.GetDB(false);
            // The principal IDs are sent as one comma-separated string and split back into values
            // by the database function in the delete filter.
            var oParams = new { SolutionID = solutionID, AccessRight = accessRight, PrincipalID = String.Join(", ", solutionRights.Select(s => s.PrincipalID.ToString())) };
            db.DeleteWhere<ABSolutionRight>("SolutionID = @SolutionID AND (AccessRight = @AccessRight OR PrincipalID IN (SELECT Value FROM GetStringArrayEx(@PrincipalID, ',')))", oParams);
            if (solutionRights != null && solutionRights.Count > 0)
            {
                foreach (var right in solutionRights)
                {
                    ABSolutionRight solutionRight = null;
                    solutionRight = new ABSolutionRight()
                    {
                        SolutionID = solutionID,
                        PrincipalID = right.PrincipalID,
                        AccessRight = accessRight
                    };
                    db.Insert(solutionRight);
                }
            }
            Log.Debug("Exiting SaveSolutionRights for solution " + solutionID);
        }
        /// <summary>
        /// Fetches the rights for all given solutions and this access level through a single stored
        /// procedure call, passing the solution IDs as one comma-joined string.
        /// </summary>
        public List<SolutionRight> GetSolutionRights(List<long> solutionIds, int accessRight, bool refresh = false)
        {
            Log.Debug("Entering GetSolutionRights" + " parameters are: delegateID " + String.Join(",", solutionIds));
            var rightsList = new List<SolutionRight>();
            var sql = StoredProcedures.SelraNia.DASHGetSolutionRights(String.Join(",", solutionIds), accessRight);
            NPoco.Database db = WebModal.Modal.GetDB(false);
            rightsList = db.Fetch<SolutionRight>(sql);
            Log.Debug("Exiting GetSolutionRights");
            return rightsList;
        }
        /// <summary>
        /// Brings a solution's stages in the database into line with the submitted list. New stages
        /// are inserted, existing ones are updated, and stages missing from the list are deleted
        /// with their linked rows. The submitted StageItem objects are updated in place: they
        /// receive new sort orders and real IDs.
        /// </summary>
        private void SaveSolutionStages(long principalID, List<StageItem> stages, SolutionItem solution)
        {
            Log.Debug("Entering saveSolutionStages parameters are: principalID: " + principalID + ", StageIDs: " + String.Join(",", stages.Select(s => s.StageID.ToString())));
            // The stages are sorted by the order the client sent and then renumbered from 1. For
            // example, sort orders 10, 3 and 7 become 3→1, 7→2 and 10→3.
            stages.Sort((s1, s2) => s1.SortOrder - s2.SortOrder);
            for (int i = 0; i < stages.Count; i++)
            {
                stages[i].SortOrder = i + 1;
            }
            Dictionary<long, List<StageViewItem>> viewsDic = new Dictionary<long, List<StageViewItem>>();
            Dictionary<long, List<StageViewItem>> statisticsDic = new Dictionary<long, List<StageViewItem>>();
            Dictionary<long, List<long>> tasksDic = new Dictionary<long, List<long>>();
            Dictionary<long, StageItem> stagesDic = new Dictionary<long, StageItem>();
            NPoco.Database db = GetDB(false);
            // Removed stages are those of this solution whose IDs are not in the submitted list.
            // Their type, view and statistic rows are deleted before the stage rows.
            List<ABStage> removedStages = db.FetchWhere<ABStage>(s => s.SolutionID == solution.SolutionID && !stages.Select(st => st.StageID).Contains(s.StageID)).ToList();
            if (removedStages.Count > 0)
            {
                db.DeleteWhere<ABStageType>("StageID IN (" + string.Join(",", removedStages.Select(s => s.StageID)) + ")");
                db.DeleteWhere<ABStageView>("StageID IN (" + string.Join(",", removedStages.Select(s => s.StageID)) + ")");
                db.DeleteWhere<ABStageStatistic>("StageID IN (" + string.Join(",", removedStages.Select(s => s.StageID)) + ")");
                db.DeleteWhere<ABStage>("StageID IN (" + string.Join(",", removedStages.Select(s => s.StageID)) + ")");
            }
            foreach (StageItem stage in stages)
            {
                ABStage input = null;
                // A positive StageID means an existing row that is loaded and updated. Any other
                // value creates a new stage owned by the saving principal.
                if (stage.StageID > 0)
                {
                    input = db.SingleById<ABStage>(stage.StageID);
                }
                else
                {
                    input = new ABStage()
                    {
                        CreatedBy = principalID,
                        CreatedOn = DateTime.Now,
                        SolutionID = solution.SolutionID,
                    };
                }
                input.Description = stage.Description;
                input.Display = (int)stage.Display;
                input.Name = stage.Name;
                input.Lang = stage.Lang;
                input.SortOrder = stage.SortOrder;
                input.IsDefault = stage.IsDefault;
                input.Dashboard = JSONHelper.ToJSON(stage.Dashboard);
                if (stage.StageID > 0)
                {
                    db.Save(input);
                }
                else
                {
                    // The generated ID is written back to the item so that the dictionaries below,
                    // the later saves and the exit log use the real ID.
                    stage.StageID = Convert.ToInt64(db.Insert(input));
                }
                viewsDic[stage.StageID] = stage.Views;
                statisticsDic[stage.StageID] = stage.Statistics;
                // This is the same list object as stage.Tasks, so the edits below and the AddRange
                // also change the caller's item.
                tasksDic[stage.StageID] = stage.Tasks;
                // A generic task, 0, is stored as -1 before the meetings are appended. Any 0 that
                // remains afterwards must come from the meetings and is stored as -2. For example,
                // tasks [0, 4] with meetings [0] become [-1, 4, -2]. GetSolutionStagesDic reverses
                // this on load.
                if (tasksDic[stage.StageID].Contains(0))
                {
                    tasksDic[stage.StageID][tasksDic[stage.StageID].IndexOf(0)] = -1;
                }
                tasksDic[stage.StageID].AddRange(stage.Meetings);
                if (tasksDic[stage.StageID].Contains(0))
                {
                    tasksDic[stage.StageID][tasksDic[stage.StageID].IndexOf(0)] = -2;
                }
                stagesDic[stage.StageID] = stage;
            }
            List<long> solutionOnlyViews;
            List<long> publicViews;
            // Views and statistics are saved before the flag updates, because those saves produce
            // the solution-only and public ID lists that UpdateViewsAndStatistics applies.
            SaveStagesViews(viewsDic, stagesDic, out solutionOnlyViews, out publicViews);
            List<long> solutionOnlyStatistics;
            List<long> publicStatistics;
            SaveStagesStatistics(statisticsDic, stagesDic, out solutionOnlyStatistics, out publicStatistics);
            SaveStagesTypes(tasksDic);
            UpdateViewsAndStatistics(solutionOnlyViews, publicViews, solutionOnlyStatistics, publicStatistics);
            Log.Debug("Exiting SaveSolutionStages, StageIDs: " + string.Join(",", stages.Select(s => s.StageID.ToString())));
        }
        /// <summary>
        /// Builds up to four UPDATE statements and sends them as one batch, skipping the call when
        /// every list is empty. The public update runs before the solution-only one, so an ID
        /// present in both lists ends up flagged as solution-only.
        /// </summary>
        private void UpdateViewsAndStatistics(List<long> solutionsOnlyViews, List<long> publicViews,
                                              List<long> solutionsOnlyStatistics, List<long> publicStatistics)
        {
            Log.Debug("Entering UpdateViewsAndStatistics");
            NPoco.Database db = GetDB(isLogEnabled: false);
            string sql = "";
            if (publicViews.Count > 0)
            {
                sql += "UPDATE ABViews SET IsSolutionsOnly = 0 WHERE ViewID IN (" + String.Join(",", publicViews) + ")\r\n";
            }
            if (solutionsOnlyViews.Count > 0)
            {
                sql += "UPDATE ABViews SET IsSolutionsOnly = 1 WHERE ViewID IN (" + String.Join(",", solutionsOnlyViews) + ")\r\n";
            }
            if (publicStatistics.Count > 0)
            {
                sql += "UPDATE ABStatistics SET IsSolutionsOnly = 0 WHERE StatisticID IN (" + String.Join(",", publicStatistics) + ")";
            }
            if (solutionsOnlyStatistics.Count > 0)
            {
                sql += "UPDATE ABStatistics SET IsSolutionsOnly = 1 WHERE StatisticID IN (" + String.Join(",", solutionsOnlyStatistics) + ")\r\n";
            }
            if (!String.IsNullOrEmpty(sql))
            {
                db.Execute(sql);
            }
            Log.Debug("Exiting UpdateViewsAndStatistics");
        }
        #endregion
    }
}
