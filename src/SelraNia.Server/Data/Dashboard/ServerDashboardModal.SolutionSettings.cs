/*
 * Saves and loads a dashboard solution's settings: the links from stages to views, to statistics
 * and to types, the solution rows themselves, and the settings for each principal. The two
 * stage-link savers share one pattern. They delete the existing links for the given stages,
 * limited to public items when any exist. They then delete each requested stage/item pair and
 * bulk-insert the requested pairs with duplicates removed. Along the way they sort the item IDs
 * into solutions-only and public out lists. Each save method gets its own NPoco Database from
 * GetDB(false). GetSolutionByID reads one stored procedure's result sets through Dapper, and
 * GetSettings reads through EntityBaseCache before falling back to the ABDashboardSettings table.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using NPoco;
using Dapper;
using SelraNia.Shared.Web.Common.Entities;
using System.Data;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Common.Logging;
using SelraNia.Server.Common.Resources;
using static SelraNia.Shared.Web.Common.Entities.EntityBaseCache;
using SelraNia.Server.AdminConsole;
using SelraNia.Shared.Web.Common.Enums;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {
        #region SaveStagesViews
        /// <summary>
        /// Rebuilds the view links for every stage key in stageViewsDic. It deletes first and then
        /// inserts one ABStageView per distinct (stage, view) pair. Duplicates are removed only
        /// within a stage, so a view linked to two stages appears twice in the out lists. stageDic
        /// must hold every key of stageViewsDic, or the lookup of DefaultViewID throws.
        /// </summary>
        void SaveStagesViews(Dictionary<long, List<StageViewItem>> stageViewsDic,
            Dictionary<long, StageItem> stageDic, out List<long> solutionsOnlyViews, out List<long> publicViews)
        {
            Log.Debug("Entering SaveStagesViews");
            solutionsOnlyViews = new List<long>();
            publicViews = new List<long>();
            List<long> applicableStages = stageViewsDic.Keys.ToList();
            List<ABStageView> stageViews = new List<ABStageView>();
            Database DB = GetDB(false);
            // The first delete is limited to public views when any exist. For stages 5 and 6 with
            // public views 1 and 2 it runs "StageID IN (5,6) AND ViewID IN (1,2)". With no public
            // views the AND clause is dropped, and every link of those stages goes.
            List<ABView> publicViewsFromDB = DB.FetchWhere<ABView>(v => v.IsPublic == true).ToList();
            DB.DeleteWhere<ABStageView>("StageID IN (" + string.Join(",", applicableStages) + ")" + (publicViewsFromDB.Count > 0 ? " AND ViewID IN (" + string.Join(",", publicViewsFromDB.Select(v => v.ViewID)) + ")" : ""));
            // Collects each stage's requested view IDs so that links not covered by the first
            // delete, such as non-public ones, are also cleared. Without this the bulk insert
            // below would add a second row for a pair that already existed.
            Dictionary<long, HashSet<long>> dbViews = new Dictionary<long, HashSet<long>>();
            foreach (long stageID in stageViewsDic.Keys)
            {
                foreach (StageViewItem stageView in stageViewsDic[stageID])
                {
                    if (!dbViews.ContainsKey(stageID))
                        dbViews.Add(stageID, new HashSet<long>());
                    if (!dbViews[stageID].Contains(stageView.ID))
                        dbViews[stageID].Add(stageView.ID);
                }
            }
            // Builds one DELETE per stage, separated by CRLF, and sends them to the database as a
            // single batch. A stage only gets a key once it has at least one item, so stages with
            // empty lists produce no statement.
            string deleteStageViews = "";
            foreach (long stageID in dbViews.Keys)
            {
                if (dbViews[stageID].Count > 0)
                    deleteStageViews += "DELETE FROM ABStageViews WHERE StageID = " + stageID + " AND ViewID IN (" + string.Join(",", dbViews[stageID]) + ")\r\n";
            }
            if (!string.IsNullOrEmpty(deleteStageViews))
                DB.Execute(deleteStageViews);

            // A second per-stage set removes repeated IDs from the rows that are inserted. For
            // stage 5 with items [10, 10, 12] it yields rows (5,10) and (5,12). Each row is marked
            // IsDefault when the ID equals that stage's DefaultViewID.
            Dictionary<long, HashSet<long>> dupCheckDic = new Dictionary<long, HashSet<long>>();
            foreach (long stageID in applicableStages)
            {
                foreach (StageViewItem stageView in stageViewsDic[stageID])
                {
                    if (!dupCheckDic.ContainsKey(stageID))
                        dupCheckDic.Add(stageID, new HashSet<long>());
                    if (!dupCheckDic[stageID].Contains(stageView.ID))
                    {
                        dupCheckDic[stageID].Add(stageView.ID);
                        stageViews.Add(new ABStageView() { StageID = stageID, ViewID = stageView.ID, IsDefault = stageDic[stageID].DefaultViewID == stageView.ID });
                        // The view's IsSolutionsOnly flag decides which out list gets its ID. Each
                        // distinct pair adds exactly one entry.
                        if (stageView.IsSolutionsOnly)
                            solutionsOnlyViews.Add(stageView.ID);
                        else
                            publicViews.Add(stageView.ID);
                    }
                }
            }
            // Every collected link is written in one bulk call after all the deletes have run.
            DB.InsertBulk(stageViews);
            Log.Debug("Exiting SaveStagesViews, solutionsOnlyViews: " + string.Join(",", solutionsOnlyViews) + ", publicViews: " + string.Join(",", publicViews));
        }
        #endregion SaveStagesViews

        #region SaveStagesStatistics
        /// <summary>
        /// Works the same way as SaveStagesViews, but for statistics. It uses ABStageStatistics,
        /// StatisticID and each stage's DefaultStatisticID, and fills the solutionsOnlyStatistics
        /// and publicStatistics out lists.
        /// </summary>
        void SaveStagesStatistics(Dictionary<long, List<StageViewItem>> stageStatisticsDic,
            Dictionary<long, StageItem> stageDic, out List<long> solutionsOnlyStatistics, out List<long> publicStatistics)
        {
            Log.Debug("Entering SaveStagesStatistics");
            solutionsOnlyStatistics = new List<long>();
            publicStatistics = new List<long>();
            List<long> applicableStages = stageStatisticsDic.Keys.ToList();
            List<ABStageStatistic> stageStatistics = new List<ABStageStatistic>();
            Database DB = GetDB(false);
            List<ABStatistic> publicStatisticsFromDB = DB.FetchWhere<ABStatistic>(s => s.IsPublic == true).ToList();
            // As with views, this delete is limited to public statistics only when at least one
            // exists; with none, it removes all statistic links of the given stages.
            DB.DeleteWhere<ABStageStatistic>("StageID IN (" + string.Join(",", applicableStages) + ")" + (publicStatisticsFromDB.Count > 0 ? " AND StatisticID IN (" + string.Join(",", publicStatisticsFromDB.Select(s => s.StatisticID)) + ")" : ""));

            Dictionary<long, HashSet<long>> dbStatistics = new Dictionary<long, HashSet<long>>();
            foreach (long stageID in stageStatisticsDic.Keys)
            {
                foreach (StageViewItem stageStatistic in stageStatisticsDic[stageID])
                {
                    if (!dbStatistics.ContainsKey(stageID))
                        dbStatistics.Add(stageID, new HashSet<long>());
                    if (!dbStatistics[stageID].Contains(stageStatistic.ID))
                        dbStatistics[stageID].Add(stageStatistic.ID);
                }
            }
            // The variable name aside, this batch deletes from ABStageStatistics, one statement
            // per stage.
            string deleteStageViews = "";
            foreach (long stageID in dbStatistics.Keys)
            {
                if (dbStatistics[stageID].Count > 0)
                    deleteStageViews += "DELETE FROM ABStageStatistics WHERE StageID = " + stageID + " AND StatisticID IN (" + string.Join(",", dbStatistics[stageID]) + ")\r\n";
            }
            if (!string.IsNullOrEmpty(deleteStageViews))
                DB.Execute(deleteStageViews);

            Dictionary<long, HashSet<long>> dupCheckDic = new Dictionary<long, HashSet<long>>();
            foreach (long stageID in applicableStages)
            {
                foreach (StageViewItem stageStatistic in stageStatisticsDic[stageID])
                {
                    if (!dupCheckDic.ContainsKey(stageID))
                        dupCheckDic.Add(stageID, new HashSet<long>());
                    if (!dupCheckDic[stageID].Contains(stageStatistic.ID))
                    {
                        dupCheckDic[stageID].Add(stageStatistic.ID);
                        // IsDefault is true only for the statistic matching the stage's
                        // DefaultStatisticID.
                        stageStatistics.Add(new ABStageStatistic() { StageID = stageID, StatisticID = stageStatistic.ID, IsDefault = stageDic[stageID].DefaultStatisticID == stageStatistic.ID });
                        if (stageStatistic.IsSolutionsOnly)
                            solutionsOnlyStatistics.Add(stageStatistic.ID);
                        else
                            publicStatistics.Add(stageStatistic.ID);
                    }
                }
            }
            DB.InsertBulk(stageStatistics);
            Log.Debug("Exiting SaveStagesStatistics, solutionsOnlyStatistics: " + string.Join(",", solutionsOnlyStatistics) + ", publicStatistics: " + string.Join(",", publicStatistics));
        }
        #endregion SaveStagesStatistics
        /// <summary>
        /// Replaces the type links of each stage key. Unlike views and statistics, all existing
        /// ABStageType rows for these stages are deleted without any public filter. After that, one
        /// row is inserted per distinct (stage, template) pair.
        /// </summary>
        void SaveStagesTypes(Dictionary<long, List<long>> stageTypesDic)
        {
            Log.Debug("Entering SaveStagesTypes");
            List<long> applicableStages = stageTypesDic.Keys.ToList();
            List<ABStageType> stageTypes = new List<ABStageType>();
            Database DB = GetDB(false);
            DB.DeleteWhere<ABStageType>("StageID IN (" + string.Join(",", applicableStages) + ")");

            Dictionary<long, HashSet<long>> dupCheckDic = new Dictionary<long, HashSet<long>>();
            foreach (long stageID in applicableStages)
            {
                foreach (long templateID in stageTypesDic[stageID])
                {
                    if (!dupCheckDic.ContainsKey(stageID))
                        dupCheckDic.Add(stageID, new HashSet<long>());
                    if (!dupCheckDic[stageID].Contains(templateID))
                    {
                        dupCheckDic[stageID].Add(templateID);
                        stageTypes.Add(new ABStageType() { StageID = stageID, TemplateID = templateID });
                    }
                }
            }
            DB.InsertBulk(stageTypes);
            Log.Debug("Exiting SaveStagesTypes");
        }

        #region SaveSolutions
        /// <summary>
        /// Creates or updates a solution row and returns its ID. A positive SolutionID loads the
        /// existing row. Otherwise a new row is built, which requires the add-solutions license and
        /// throws LogicException without it.
        /// </summary>
        long SaveSolutionItem(long principalID, SolutionItem solution)
        {
            Log.Debug("Entering SaveSolutionItem parameters are: principalID: " + principalID + ", SolutionID: " + solution.SolutionID);
            Database DB = GetDB(false);
            ABSolution dbSolution = null;

            if (solution.SolutionID > 0)
                dbSolution = DB.SingleById<ABSolution>(solution.SolutionID);
            else
            {
                if (!AdminModal.LicenseLogic.HasAddSolutionsLicense())
                    throw new LogicException(Strings.NoLicenseToAddSolutions, ServerErrorCodes.NoLicenseToAddSolutions);
                // Active, CreatedBy and CreatedOn are set only on new rows; an update leaves them
                // as stored.
                dbSolution = new ABSolution()
                {
                    Active = true,
                    CreatedBy = principalID,
                    CreatedOn = DateTime.Now
                };
            }

            dbSolution.Description = solution.Description;
            dbSolution.Icon = solution.Icon;
            dbSolution.Name = solution.Name;
            dbSolution.Lang = solution.Lang;

            // SolutionID has not changed yet, so this branch matches the earlier one. A new row's
            // ID comes from Insert and is written back into the caller's SolutionItem, which is
            // why the return value and solution.SolutionID agree.
            if (solution.SolutionID > 0)
                DB.Save(dbSolution);
            else
                solution.SolutionID = Convert.ToInt64(DB.Insert(dbSolution));

            Log.Debug("Exiting SaveSolutionItem, SolutionID: " + solution.SolutionID);
            return solution.SolutionID;
        }
        #endregion SaveSolutions

        /// <summary>
        /// Loads one solution with its stages and rights. Any exception, including an empty
        /// solution result set at solutions[0], goes to handleException; if that returns, the
        /// method returns null.
        /// </summary>
        public SolutionItem GetSolutionByID(long solutionId)
        {
            Log.Debug("Entering GetSolutionByID for solutionId: " + solutionId);
            SolutionItem result = null;
            long principalID = -1;
            try
            {
                principalID = GetPrincipal().PrincipalID;
                SqlConnection conn = GetConn();
                string query = @"DASHGetSolutionByID";
                var param = new DynamicParameters();
                param.Add("@SolutionID", solutionId, DbType.Int32, ParameterDirection.Input);
                List<ABSolution> solutions;
                List<ABStage> stages;
                List<SolutionRight> rights;
                List<ABStageType> stageTypes;
                List<ABStageView> stageViews;
                List<ABStageStatistic> stageStatistics;
                List<long> viewIDs, pivotViewIDs, statisticIDs, formViewIDs;
                // The Read calls must follow the order in which DASHGetSolutionByID emits its ten
                // result sets: rights, solutions, stages, types, stage views, stage statistics,
                // then four ID lists. Reading out of order would map rows onto the wrong types.
                using (var results = conn.QueryMultiple(query, param, null, null, CommandType.StoredProcedure))
                {
                    rights = results.Read<SolutionRight>().ToList();
                    solutions = results.Read<ABSolution>().ToList();
                    stages = results.Read<ABStage>().ToList();
                    stageTypes = results.Read<ABStageType>().ToList();
                    stageViews = results.Read<ABStageView>().ToList();
                    stageStatistics = results.Read<ABStageStatistic>().ToList();
                    viewIDs = results.Read<long>().ToList();
                    pivotViewIDs = results.Read<long>().ToList();
                    statisticIDs = results.Read<long>().ToList();
                    formViewIDs = results.Read<long>().ToList();
                }
                // Makes sure -1 is in viewIDs and -2 in pivotViewIDs before the lists reach
                // GetSolutionStagesDic, adding each only when it is absent.
                if (!viewIDs.Contains(-1))
                    viewIDs.Add(-1);
                if (!pivotViewIDs.Contains(-2))
                    pivotViewIDs.Add(-2);
               
                // Groups the stage data into lists of StageItem keyed by solution ID; this
                // solution's list is picked out below.
                Dictionary<long, List<StageItem>> stagesDic = GetSolutionStagesDic(stages, stageTypes, viewIDs, pivotViewIDs, stageViews, stageStatistics, statisticIDs, formViewIDs);

                ABSolution solution = solutions[0];
                // Active falls back to false when the stored value is null, and Stages falls back
                // to an empty list when no stages are grouped under this solution.
                result = new SolutionItem()
                {
                    SolutionID = solution.SolutionID,
                    Active = solution.Active ?? false,
                    CreatedBy = solution.CreatedBy,
                    CreatedOn = solution.CreatedOn,
                    Description = solution.Description,
                    Icon = solution.Icon,
                    Lang = solution.Lang,
                    Name = solution.Name,
                    Stages = stagesDic.ContainsKey(solution.SolutionID) ? stagesDic[solution.SolutionID] : new List<StageItem>(),
                    Rights = rights
                };
                Log.Debug("Exiting GetSolutionByID for solutionId: " + solutionId);
            }
            catch (Exception ex)
            {
                DashboardModal.Modal.handleException(principalID, ex);
            }
            return result;
        }

        /// <summary>
        /// Returns the principal's dashboard settings, using the cached item unless refresh is true
        /// or nothing is cached.
        /// </summary>
        public SettingsItem GetSettings(PrincipalItem principal, bool refresh)
        {
            Log.Debug("Entering GetSettings parameters are: principalID: " + principal.PrincipalID + ", refresh: " + refresh.ToString());
            SettingsItem result = EntityBaseCache<SettingsItem>.GetItem(principal.PrincipalID);
            if (refresh || result == null)
            {
                // On refresh or a cache miss, the entry is removed before the table is queried.
                EntityBaseCache<SettingsItem>.RemoveItem(principal.PrincipalID);
                var conn = GetConn();
                var query = @"
						SELECT 
							*
						FROM ABDashboardSettings
						WHERE PrincipalID = @PrincipalID
					";
                var param = new DynamicParameters();
                param.Add("@PrincipalID", principal.PrincipalID, DbType.Int32, ParameterDirection.Input);
                var settings = conn.Query<SettingsItem>(query, param: param, commandType: CommandType.Text, buffered: true).ToList();
                // A principal with no settings row gets a new default SettingsItem. Both paths
                // then call Deserialize.
                if (settings.Count == 0)
                    result = new SettingsItem();
                else
                    result = settings[0];
                result.Deserialize();
            }
            // These three option values are copied from the principal passed in on every call,
            // cache hits included, so they follow the principal's current values rather than
            // anything stored in the settings row.
            result.DefaultOptionFlags = principal.DefaultOptionFlagsValue;
            result.NotificationOptions = principal.NotificationOptionsValue;
            result.DocumentsNotificationOptions = principal.DocumentsNotificationOptionsValue;
            Log.Debug("Exiting GetSettings RightTableJSON: " + result.RightTableJSON + ", LeftTableJSON: " + result.LeftTableJSON);
            return result;
        }
    }
}
