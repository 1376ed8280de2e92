/*
 * Stores and reads dashboard view settings and solution data, reading the EntityBaseCache first
 * and the database on a miss or refresh. SaveViewWidth replaces a principal's stored column widths
 * for a view and applies them to the cached view. SetExistingColumnsWidth copies saved widths onto
 * columns that have none. The view-rights methods rewrite or copy ABViewRights rows, and
 * SaveViewRights returns the rights read back fresh. GetAllSolutions builds solution items from
 * one multi-result stored procedure and caches each solution and the whole list.
 */
using SelraNia.Common;
using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using Aspose.Words;
using Aspose.Words.Saving;
using Dapper;
using fastJSON;
using Newtonsoft.Json;
using NPoco;
using NPoco.Expressions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {
        /// <summary>
        /// Finds the view in the cache; on a miss it reloads all views for the principal with
        /// refresh on and looks again, and if the view is still missing it works on a new empty
        /// ViewItem. Any failure is logged and passed to handleException rather than thrown. The
        /// view is returned either way, so callers may get a view whose widths were not updated.
        /// </summary>
        public ViewItem SaveViewWidth(ABViewWidth data)
        {
            Log.Debug("Entering SaveViewWidth ViewID: " + data.ViewID + " PrincipalID: " + data.PrincipalID);

            ViewItem view = EntityBaseCache<ViewItem>.GetItem(GetViewCacheKey(data.PrincipalID, data.ViewID));
            if (view == null)
            {
                GetAllViews(data.PrincipalID, true);
                view = EntityBaseCache<ViewItem>.GetItem(GetViewCacheKey(data.PrincipalID, data.ViewID));

                if (view == null)
                    view = new ViewItem();
            }

            try
            {
                Database DB = WebModal.Modal.GetDB();

                // Deleting before the insert keeps one stored width row per ViewID and PrincipalID
                // pair from this path, with the new JSON replacing the old.
                DB.DeleteWhere<ABViewWidth>("ViewID = @ViewID AND PrincipalID = @PrincipalID", new { data.ViewID, data.PrincipalID });

                Log.Debug("SaveViewWidth Delete");

                DB.Insert<ABViewWidth>(data);

                Log.Debug("SaveViewWidth Insert");

                // Keys are Type, FieldID and Name joined by underscores, so a column of type
                // ParentItem with FieldID 7 and Name "Owner" gives "ParentItem_7_Owner". If two
                // entries give the same key, ToDictionary throws and the catch runs after the row
                // has already been replaced, so the cached view keeps its old widths.
                Dictionary<string, long> columnsWidth = JSONHelper.ToObject<List<ColumnWidth>>(data.widthJSON).ToDictionary(x => x.Type + "_" + x.FieldID.ToString() + "_" + x.Name.ToString(), x => x.Width);

                // Columns with no matching JSON entry keep their current width, and JSON entries
                // with no matching column are ignored.
                for (int i = 0; i < view.Columns.Count; i++)
                {
                    if (columnsWidth.ContainsKey(view.Columns[i].Type + "_" + view.Columns[i].FieldID.ToString() + "_" + view.Columns[i].Name.ToString()))
                    {
                        view.Columns[i].Width = columnsWidth[view.Columns[i].Type + "_" + view.Columns[i].FieldID.ToString() + "_" + view.Columns[i].Name.ToString()];
                    }
                }

                // Writes the view back under the same principal-and-view key it was read from, so
                // later cache reads see the new widths.
                EntityBaseCache<ViewItem>.SaveItem(GetViewCacheKey(data.PrincipalID, data.ViewID), view);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Faild SaveViewWidth ViewID: " + data.ViewID + " PrincipalID: " + data.PrincipalID + " " + ex);
                DashboardModal.Modal.handleException(data.PrincipalID, ex);
            }

            Log.Debug("Exiting SaveViewWidth");

            return view;
        }

        /// <summary>
        /// Fills in widths for incoming columns that have none, taking them from the saved view for
        /// the delegate. Columns are changed in place, and the same list is returned. If the view
        /// or its columns are null, the list comes back untouched.
        /// </summary>
        private List<ColumnItem> SetExistingColumnsWidth(long viewID, long delegateID, List<ColumnItem> columns)
        {
            Log.Debug("Entering SetExistingColumnsWidth parameters are: viewID: " + viewID.ToString() + ", delegateID: " + delegateID.ToString());

            Dictionary<string, ColumnItem> columnsDic = new Dictionary<string, ColumnItem>();

            ViewItem view = GetView(delegateID, viewID, false);

            if (view != null && view.Columns != null)
            {
                foreach (ColumnItem column in view.Columns)
                {
                    // Matching key: a "ParentItem_" prefix for parent-item columns, then the Name
                    // when FieldID is -1, or else the FieldID. FieldID 15 gives "15", and a
                    // parent-item column with FieldID -1 and Name "Title" gives
                    // "ParentItem_Title". If two saved columns share a key, the first one wins.
                    string key = (column.Type == Shared.Web.Common.Entities.Enums.ColumnEnum.ParentItem ? "ParentItem_" : "") + (column.FieldID == -1 ? column.Name : column.FieldID.ToString());

                    if (!columnsDic.ContainsKey(key))
                    {
                        columnsDic[key] = column;
                    }
                }   

                foreach (ColumnItem column in columns)
                {
                    // Only columns whose width is 0 inherit a saved width; any nonzero width sent
                    // by the caller is kept.
                    if (column.Width == 0)
                    {                  

                        string key = (column.Type == Shared.Web.Common.Entities.Enums.ColumnEnum.ParentItem ? "ParentItem_" : "") + (column.FieldID == -1 ? column.Name : column.FieldID.ToString());

                        if (columnsDic.ContainsKey(key))
                        {
                            ColumnItem c = columnsDic[key];

                            column.Width = c.Width;
                        }
                    }
                }
            }

            Log.Debug("Exiting SetExistingColumnsWidth new columns width: [" + string.Join(",", columns.Select(c => "{ ID: " + (c.Type == Shared.Web.Common.Entities.Enums.ColumnEnum.ParentItem ? "ParentItem_" : "") + (c.FieldID == -1 ? c.Name : c.FieldID.ToString()) + "Width: " + c.Width + "}")) + "]");

            return columns;
        }

        #region Views

        /// <summary>
        /// Soft-deletes a view by setting Active to 0 and drops its cache entry keyed by the view
        /// ID alone. A viewID of zero or less skips the update and the cache removal, but the call
        /// is still logged and recorded as feature usage.
        /// </summary>
        public void DeleteView(long viewID)
        {
            Log.Debug("Entering DeleteView parameters are: viewID " + viewID);

            long principalID = -1;

            try
            {
                // Read first so that handleException gets the principal; if GetPrincipal itself
                // throws, principalID stays -1.
                principalID = GetPrincipal().PrincipalID;

                Databases db = new Databases();
                SqlConnection sqlAdmin = new SqlConnection(db.SelraNia);
                DynamicParameters parameters = new DynamicParameters();

                if (viewID > 0)
                {
                    parameters.Add("@ViewID", viewID, DbType.Int64, ParameterDirection.Input);

                    string sqlUpdateStatement = "UPDATE ABViews Set Active = 0 where ViewID = @ViewID";

                    // Dapper opens the closed connection for this command and closes it again
                    // afterwards.
                    sqlAdmin.Execute(sqlUpdateStatement, parameters);

                    EntityBaseCache<ViewItem>.RemoveItem(viewID);
                }

                Log.Debug("Exiting DeleteView UserID: " + principalID + ", ViewID: " + viewID);

                FeatureLogic.Instance.LogFeatureUsage(SelraNia.Common.Logging.FeatureCode.SolutionViewSave, viewID, "DeleteView");
            }
            catch (Exception ex)
            {
                DashboardModal.Modal.handleException(principalID, ex);
            }
        }

        /// <summary>
        /// Collects the IDs of every view visible to the delegate into a comma-separated string,
        /// such as "3,8,21", and fetches the rights for them with one stored procedure call. If
        /// there are no views, the string is empty. Exceptions are not caught here.
        /// </summary>
        public List<ViewRight> GetViewRights(long delegateID, bool refresh = false)
        {
            Log.Debug("Entering GetViewRights parameters are: delegateID " + delegateID);

            List<ViewRight> viewRights = new List<ViewRight>();
            List<ViewItem> viewItems = GetAllViews(delegateID, refresh);

            string viewIDs = string.Join(",", viewItems.Select(view => view.ViewID).ToArray());
            Sql sql = Shared.Web.Common.Entities.TopSql.StoredProcedures.SelraNia.DASHGetViewRights(viewIDs);
            Database DB = WebModal.Modal.GetDB();
            viewRights = DB.Fetch<ViewRight>(sql);

            Log.Debug("Exiting GetViewRights");

            return viewRights;
        }

        /// <summary>
        /// Copies every right of the source view to the target view and gives userID Delete access
        /// on the target. Existing target rows are not read or removed first.
        /// </summary>
        public void DuplicateViewRights(long userID, long sourceViewID, long targetViewID)
        {
            string duplicateViewRightsSQLStatment = @"
			SELECT * 
FROM ABViewRights VR
WHERE VR.ViewID = @ViewID
			";

            Database DB = WebModal.Modal.GetDB();

            List<ABViewRight> viewRights = DB.Fetch<ABViewRight>(duplicateViewRightsSQLStatment, new { ViewID = sourceViewID });

            viewRights.ForEach(i => i.ViewID = targetViewID);

            viewRights.RemoveAll(i => i.PrincipalID == userID); //To get refreshed at the next step

            // After the removal above, userID appears once in the inserted set, with Delete
            // access, whatever right it had on the source.
            viewRights.Add(new ABViewRight { ViewID = targetViewID, PrincipalID = userID, AccessRight = (int)AccessRight.Delete });

            DB.InsertBulk<ABViewRight>(viewRights);
        }

        /// <summary>
        /// When the list has entries, all stored rights of the view are deleted and one row per
        /// incoming entry is inserted again. A null or empty list leaves the stored rights
        /// unchanged. Either way the view is passed to AddViewToAdminUser, and the rights are
        /// re-read with refresh on.
        /// </summary>
        public List<ViewRight> SaveViewRights(long delegateID, long viewID, List<ViewRight> viewRights)
        {
            Log.Debug("Entering SaveViewRights parameters are: delegateID " + delegateID);

            PrincipalItem user = DashboardModal.Modal.GetPrincipal(delegateID);
            Database DB = WebModal.Modal.GetDB();

            if (viewRights != null && viewRights.Count > 0)
            {
                // Read before the delete so that existing rows can be reused below.
                List<ABViewRight> lstViewRights = DB.FetchWhere<ABViewRight>(vr => vr.ViewID == viewID);
                DB.DeleteWhere<ABViewRight>("ViewID = @ViewID", new { ViewID = viewID });

                foreach (ViewRight viewRight in viewRights)
                {
                    ABViewRight dbViewRight = null;
                    bool exists = false;

                    if (lstViewRights.Count > 0)
                    {
                        // If a member has more than one stored row, the first one is reused and
                        // the rest are not inserted again.
                        List<ABViewRight> lstDbViewRight = lstViewRights.Where(vr => vr.PrincipalID == viewRight.MemberID).ToList();

                        if (lstDbViewRight.Count > 0)
                        {
                            dbViewRight = lstDbViewRight[0];
                            dbViewRight.AccessRight = viewRight.AccessRight;
                            exists = true;
                        }
                    }

                    if (!exists)
                    {
                        // A new row takes its view ID from the incoming entry, not from the viewID
                        // argument, so an entry with ViewID 0 is dropped by the check before the
                        // insert.
                        dbViewRight = new ABViewRight { ViewID = viewRight.ViewID, PrincipalID = viewRight.MemberID, AccessRight = viewRight.AccessRight };
                    }

                    bool shouldUpdate = true;

                    if (dbViewRight.AccessRight == (int)AccessRight.Delete)
                    {
                        // Returns rows only when the view was created by a group in which this
                        // member has AccessRight 1; in that case the Delete right is not stored.
                        string sqlStm = @"SELECT V.ViewID, GM.MemberID, GM.AccessRight
FROM ABGroupMembers GM
INNER JOIN ABViews V ON V.CreatedBy = GM.GroupID AND V.ViewID = @ViewID
WHERE GM.MemberID = @MemberID AND GM.AccessRight = 1";

                        List<ViewRight> returnlist = DB.Fetch<ViewRight>(sqlStm, new { ViewID = dbViewRight.ViewID, MemberID = viewRight.MemberID });

                        if (returnlist.Count > 0)
                        {
                            shouldUpdate = false;
                        }
                    }

					// Rows skipped here are gone for good, because all of the view's rows were
					// deleted above, so such a member ends up with no row for this view.
					if (shouldUpdate && dbViewRight.ViewID > 0)
						DB.Insert(dbViewRight);
                }
            }

            AddViewToAdminUser(delegateID, viewID);
            Log.Debug("Exiting SaveViewRights");

            return GetViewRights(delegateID, true);
        }

        #endregion

        #region Solutions

        /// <summary>
        /// Returns the cached list unless refresh is set or the cache is empty. The cache key does
        /// not include delegateID or showOnlyActive, so later calls without refresh get whatever
        /// list the last load stored. On an exception the method returns whatever solutions held at
        /// that point: null, or the list read from the cache before a failed refresh.
        /// </summary>
        public List<SolutionItem> GetAllSolutions(long delegateID = 0, bool refresh = false, bool showOnlyActive = true)
        {
            Log.Debug("Entering GetAllSolutions parameters are: DelegateID: " + delegateID + " Refresh: " + refresh.ToString() + " showOnlyActive: " + showOnlyActive.ToString());

            List<SolutionItem> solutions = null;

            try
            {
                solutions = EntityBaseCache<SolutionItem>.GetItems(SolutionsCacheKey);
                if (refresh || solutions == null)
                {
                    EntityBaseCache<SolutionItem>.RemoveItems(SolutionsCacheKey);

                    SqlConnection sqlAdmin = GetConn();
                    DynamicParameters parameters = new DynamicParameters();
                    parameters.Add("@GetOnlyActive", showOnlyActive, DbType.Boolean, ParameterDirection.Input);

                    // PrincipalID is sent only for a positive delegateID; otherwise the procedure
                    // gets no principal filter argument.
                    if (delegateID > 0)
                        parameters.Add("@PrincipalID", delegateID, DbType.Int32, ParameterDirection.Input);

                    List<ABSolution> abSolutions = null;
                    List<ABStage> abStages = null;
                    List<ABSolutionRight> abSolutionRights = null;
                    List<ABStageType> abStageTypes = null;
                    List<ABStageView> abStageViews = null;
                    List<ABStageStatistic> abStageStatistics = null;

                    List<long> pendingStageIds = null;
                    List<long> steppingStoneIds = null;
                    List<long> reportIds = null;
                    List<long> requestIds = null;

                    // The ten result sets are read in the order the procedure returns them:
                    // rights, solutions, stages, stage types, stage views, stage statistics, then
                    // four ID lists. Reordering these reads would map rows to the wrong types.
                    using (SqlMapper.GridReader result = sqlAdmin.QueryMultiple("DASHGetSolutions", parameters, commandType: CommandType.StoredProcedure))
                    {
                        abSolutionRights = result.Read<ABSolutionRight>(true).ToList();
                        abSolutions = result.Read<ABSolution>(true).ToList();
                        abStages = result.Read<ABStage>(true).ToList();
                        abStageTypes = result.Read<ABStageType>(true).ToList();
                        abStageViews = result.Read<ABStageView>(true).ToList();
                        abStageStatistics = result.Read<ABStageStatistic>(true).ToList();

                        pendingStageIds = result.Read<long>(true).ToList();
                        steppingStoneIds = result.Read<long>(true).ToList();
                        reportIds = result.Read<long>(true).ToList();
                        requestIds = result.Read<long>(true).ToList();
                    }

                    // Makes sure the PendingFolder and Archive enum values are in their ID lists
                    // even when the procedure does not return them.
                    if (!pendingStageIds.Contains((int)CoreEntityTypeEnum.PendingFolder))
                        pendingStageIds.Add((int)CoreEntityTypeEnum.PendingFolder);

                    if (!steppingStoneIds.Contains((int)CoreEntityTypeEnum.Archive))
                        steppingStoneIds.Add((int)CoreEntityTypeEnum.Archive);

                    // Gives stage lists keyed by solution ID, which are looked up per solution
                    // below.
                    Dictionary<long, List<StageItem>> solutionStages = GetSolutionStagesDic(abStages, abStageTypes, pendingStageIds, steppingStoneIds, abStageViews, abStageStatistics, reportIds, requestIds);

                    Dictionary<long, List<SolutionRight>> solutionRights = new Dictionary<long, List<SolutionRight>>();
                    // Groups rights by solution ID, creating each solution's list the first time
                    // its ID appears.
                    foreach (ABSolutionRight abSolutionRight in abSolutionRights)
                    {
                        if (!solutionRights.ContainsKey(abSolutionRight.SolutionID))
                        {
                            solutionRights[abSolutionRight.SolutionID] = new List<SolutionRight>();
                        }

                        solutionRights[abSolutionRight.SolutionID].Add(new SolutionRight { SolutionID = abSolutionRight.SolutionID, PrincipalID = abSolutionRight.PrincipalID, AccessRight = abSolutionRight.AccessRight });
                    }
                    solutions = new List<SolutionItem>();
                    foreach (ABSolution abSolution in abSolutions)
                    {
                        // A null Active becomes false, and solutions with no stages or rights get
                        // empty lists rather than null.
                        SolutionItem solution = new SolutionItem
                        {
                            SolutionID = abSolution.SolutionID,
                            Active = abSolution.Active == null ? false : (bool)abSolution.Active,
                            CreatedBy = abSolution.CreatedBy,
                            CreatedOn = abSolution.CreatedOn,
                            Description = abSolution.Description,
                            Icon = abSolution.Icon,
                            Lang = abSolution.Lang,
                            Name = abSolution.Name,
                            Stages = solutionStages.ContainsKey(abSolution.SolutionID) ? solutionStages[abSolution.SolutionID] : new List<StageItem>(),
                            Rights = solutionRights.ContainsKey(abSolution.SolutionID) ? solutionRights[abSolution.SolutionID] : new List<SolutionRight>()
                        };

                        solutions.Add(solution);
                    }
                    // Each solution is cached under its own ID, as well as in the full list under
                    // SolutionsCacheKey.
                    foreach (SolutionItem solution in solutions)
                    {
                        EntityBaseCache<SolutionItem>.SaveItem(solution.SolutionID, solution);
                    }

                    EntityBaseCache<SolutionItem>.SaveItems(SolutionsCacheKey, solutions);
                }

                Log.Debug("Exiting GetAllSolutions Solution IDs: " + string.Join(", ", solutions.Select(x => x.SolutionID)));
            }
            catch (Exception ex)
            {
                DashboardModal.Modal.handleException(delegateID, ex);
            }

            return solutions;
        }

        #endregion
    }
}
