/*
 * Builds the dashboard payload (MainData) for a principal. It first settles which delegate,
 * solution and view are selected, taking them from the argument or the request URL. It then checks
 * the dashboard license and delegate permissions and binds the thread session. On refresh it also
 * loads configuration, solutions, views, statistics, groups and notification options. It then
 * resolves the view (possibly through a statistic), builds either a statistic table or grid items,
 * and collects locked documents from the dispatcher and from lock-flagged lookup values. The
 * Selected object is changed in place throughout and is shared with the result, and any failure
 * becomes a MainData that carries only an error message.
 */
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Entities.Views;
using NPoco;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {
		#region GetData
		/// <summary>
		/// refresh decides whether the configuration and lists are loaded at all, getItems decides
		/// whether grid rows are fetched, and hideDashboard clears the solution and view and
		/// empties most lists. Exceptions are not passed on: the two catch blocks below turn them
		/// into an error result.
		/// </summary>
		private MainData GetData(long principalID, Selected selected, bool refresh = false, bool getItems = true, bool hideDashboard = false)
        {
			Log.Debug("Entering GetData");
			Stopwatch watch = Stopwatch.StartNew();
			// These hold cumulative elapsed times for the exit log; any checkpoint not reached
			// before an exception stays zero.
			TimeSpan timerAfterCheckingLicense = new TimeSpan();
			TimeSpan timerAfterCheckingIsPerformingDelegate = new TimeSpan();
			TimeSpan timerAfterGettingPrincipal = new TimeSpan();
			TimeSpan timerAfterRefreshMethods = new TimeSpan();
			TimeSpan timerAfterGroupCheck = new TimeSpan();
			TimeSpan timerAfterStatistics = new TimeSpan();
			TimeSpan timerAfterGetItems = new TimeSpan();
			TimeSpan timerAfterDispatcher = new TimeSpan();
			TimeSpan timerAfterGettingLockedObjects = new TimeSpan();
			if (selected == null)
			{
				// The URL is consulted only when no selection was passed, so the hideDashboard
				// argument is overridden from the URL only in this branch.
				selected = GetSelectedFromUrl();

				hideDashboard = GetHideDashboardFromUrl();


				if (selected == null)
				{
					// Fallback selection: the principal itself with no solution (-1).
					selected = new Selected()
					{
						DelegateID = principalID,
						SolutionID=-1
					};
				}
			}
			// A delegate ID of 0 or -1 means the principal is acting for itself.
			if (selected.DelegateID == 0 || selected.DelegateID == -1)
			{
				selected.DelegateID = principalID;
			}

			if (hideDashboard)
            {
				selected.ViewID = -1;
				selected.SolutionID = -1;

			}
			// mainData.Selected references the same object, so every later change to selected
			// shows up in the returned data.
			MainData mainData = new MainData()
			{
				Selected = selected,
				IsView = true
			};

			if (hideDashboard)
            {
				mainData.HideDashboard = hideDashboard;
				Log.Warn("GetData Recieved Hide dashboard in URL!!!!!!!");
            }

			TimeSpan timerbeforegettingdatabase = watch.Elapsed;
            try
            {
                bool hasDashboardLicense = DashboardModal.Modal.IsLicenseDashboard(selected.DelegateID);
                bool hasStatisticsLicense = DashboardModal.Modal.IsLicenseStatistics(selected.DelegateID);
                // If the selected delegate has no dashboard license, the principal's own license
                // is tried and the selection falls back to the principal; without either, the
                // LicenseException ends in the NoDashboardLicense result below.
                if (!hasDashboardLicense)
                {
                    hasDashboardLicense = DashboardModal.Modal.IsLicenseDashboard(principalID);
                    if (!hasDashboardLicense)
                    {
                        throw new LicenseException(GetType(), this, "You do not have any License");
                    }

                    selected.DelegateID = principalID;
                    mainData.Selected = selected;
                }
				timerAfterCheckingLicense = watch.Elapsed;
				bool isPerformingDelegate = false;
                // A principal ID of -10 skips this check. A delegate that passes IsDelegate but
                // not IsMyDelegate is kept only if IsMyPerformingDelegate accepts it; otherwise
                // the error is logged and the selection reverts to the principal.
                if (principalID != -10 && IsDelegate(selected.DelegateID) && !IsMyDelegate(selected.DelegateID))
                {
                    if (IsMyPerformingDelegate(selected.DelegateID))
                    {
                        isPerformingDelegate = true;
                    }
                    else
                    {
						Log.Error(Strings.NoPermissions + " userID : " + principalID + ", deleagteID: " + selected.DelegateID);
                        selected.DelegateID = principalID;
                    }
                }
                // A performing delegate is always shown without a solution.
                if(isPerformingDelegate)
                {
                    selected.SolutionID = -1;
                }
                
				timerAfterCheckingIsPerformingDelegate = watch.Elapsed;
                // GetPrincipal below is given only the refresh flag, so the session IDs are set
                // first.
                PrincipalInfo.SetThreadSession(selected.DelegateID, principalID);
                PrincipalItem principal = PrincipalInfo.GetPrincipal(refresh);
				timerAfterGettingPrincipal = watch.Elapsed;
                // Without refresh none of these members are filled, and they keep whatever
                // MainData starts with.
                if (refresh) //load information only when you need to refresh
                {
					PrincipalItem delegatePrincipalItem = GetPrincipal(selected.DelegateID, refresh);
					mainData.MainConfig = GetConfig(principal);
                    mainData.MainConfig.Principal.DelegatesOf = GetPerformingDelegates(mainData.MainConfig.Principal, refresh);
					if (delegatePrincipalItem.IsVirtual)
					{
						mainData.Principal = delegatePrincipalItem;
					}
					// With hideDashboard these lists are emptied, but Views are still loaded.
					mainData.MainConfig.Employees = hideDashboard ? new List<EmployeeItem>() : GetEmployees(selected.DelegateID, true);
					mainData.Solutions = hideDashboard ? new List<SolutionItem>() : GetAllSolutions(selected.DelegateID, refresh, true);
					mainData.Views = GetAllViews(selected.DelegateID, refresh);
					mainData.Statistics = hideDashboard ? new List<Statistic>() : GetStatistics(selected.DelegateID, refresh);
					mainData.Groups = hideDashboard ? new GroupItem() : WebModal.Modal.GetGroups(selected.DelegateID);
                    mainData.Role = delegatePrincipalItem.Role;
                    mainData.Roles = delegatePrincipalItem.Roles;
					mainData.NotificationOptions = hideDashboard ? 0 : (int)getDelegateNotificationOptions(principalID, selected.DelegateID);
                    mainData.DocumentsNotificationOptions = hideDashboard ? 0 : (int)getDelegateDocumentsNotificationOptions(principalID, selected.DelegateID);
                    
					mainData.HomePage = hideDashboard ? null : GetDelegateHomePage(principal, selected.DelegateID);
                    mainData.CrossViewReports = GetCrossViewReports();

                    SetDefaultSelectedForExtraData(selected, mainData.Solutions, mainData.Views);

					// A solution that is not among the loaded solutions resets the whole
					// selection: solution -1, stage 0, view 0.
					if (selected.SolutionID != -1)
                    {
                        SolutionItem solution = mainData.Solutions.Where(x => x.SolutionID == selected.SolutionID).FirstOrDefault();
                        if (solution == null)
                        {
                            selected.SolutionID = -1;
                            selected.StageID = 0;
                            selected.ViewID = 0;
                        }
                    }
                    // When decision tracking is hidden, a selection with no solution moves to the
                    // first solution and to its default stage, or to its first stage when none is
                    // marked default.
                    if (selected.SolutionID == -1 && mainData.MainConfig.HideDecisionTracking == true)
                    {
                        if (mainData.Solutions.Count > 0)
                        {
                            selected.SolutionID = mainData.Solutions[0].SolutionID;
                            StageItem stage = mainData.Solutions[0].Stages.Where(s => s.IsDefault == true).FirstOrDefault();
                            if (stage == null)
                            {
                                stage = mainData.Solutions[0].Stages[0];
                            }
                            selected.StageID = stage.StageID;
                            selected.ViewID = 0;
                        }
                    }
                    // A missing view becomes the first view, unless IsAdvancedDashboard holds;
                    // that is always the case for solution -1, so there the view stays 0.
                    if (selected.ViewID == 0)
                    {
                        if (mainData.Views.Count > 0 && !IsAdvancedDashboard(selected, mainData.Solutions))
                        {
                            selected.ViewID = mainData.Views[0].ViewID;
                        }
                    }
                    if (selected.ModuleEnum == ModuleTypeEnum.Managers)
                    {
                        mainData.HierarchyEmployees = DashboardModal.Modal.GetHierarchyEmployees(selected.DelegateID, refresh);
                    }
                }
                timerAfterRefreshMethods = watch.Elapsed;
                if (selected.ModuleEnum == ModuleTypeEnum.Projects)
                {
                    // && binds tighter than ||. On refresh the groups already loaded are tested,
                    // otherwise they are fetched again; an empty group list sets ModuleKey and
                    // TeamID to 0.
                    if (mainData.Groups == null || refresh && mainData.Groups.GroupNames.Count == 0 || !refresh && WebModal.Modal.GetGroups(selected.DelegateID).GroupNames.Count == 0)
					{
						Log.Info("GetData changed module from Projects to Personal due to lack of groups");
						selected.ModuleKey = 0;
                        selected.TeamID = 0;
                    }
                }
                timerAfterGroupCheck = watch.Elapsed;
                // A local copy: a statistic may supply a different view here without changing
                // selected.ViewID.
                long viewID = selected.ViewID;
                if (selected.StatisticID > 0)
                {
                    Statistic statistic = DashboardModal.Modal.GetStatistic(selected.DelegateID, selected.StatisticID);
                    // An unknown statistic is replaced by the delegate's first statistic and
                    // StatisticID is updated; with no statistics at all the original view is kept.
                    if (statistic == null)
                    {
                        List<Statistic> statistics = DashboardModal.Modal.GetStatistics(selected.DelegateID);
                        if(statistics.Count > 0)
                        {
                            statistic = statistics[0];
                            selected.StatisticID = statistic.StatisticID;
                        }                        
                    }
                    if (statistic != null)
                    {
                        viewID = statistic.ViewID;
                    }
                }
				timerAfterStatistics = watch.Elapsed;
                if (viewID > 0)
                {
                    long tempDelegateID = selected.DelegateID;
                    ViewItem viewItem = DashboardModal.Modal.GetView(selected.DelegateID, viewID);
					// A view that was not found (ID below 1) or is not a favourite is replaced by
					// the first favourite in mainData.Views, if there is one. Example: view 12 is
					// not a favourite and the favourites are [7, 9], so view 7 is used and
					// Selected.ViewID becomes 7. With no favourites, the original view's ID is
					// written back.
					if (viewItem.ViewID < 1 || !viewItem.IsFavorite)
					{
						List<ViewItem> favoriteViews = mainData.Views.Where(v => v.IsFavorite).ToList();
						viewItem = (favoriteViews.Count > 0 && favoriteViews[0] != null) ? favoriteViews[0] : viewItem;
						mainData.Selected.ViewID = viewItem.ViewID;
					}

					// For a performing delegate on refresh, this may replace the view list and the
					// view.
					viewItem = PerformingDelegate(selected, refresh, mainData, isPerformingDelegate, principal, viewItem);
					// A statistic whose type has a table builder yields a table. Otherwise this
					// call may add the statistic's columns to viewItem through ref before the grid
					// data is read with it.
					ABTable table = GetStatisticTableOrColumns(principalID, selected.DelegateID, selected, ref viewItem, refresh);
					if (table != null)
					{
						mainData.ABTables.Add(table);
					}
					else if (getItems)
					{
						List<Item> gridData = DashboardModal.Modal.GetGridData(principalID, tempDelegateID, viewItem, selected.SolutionID, selected.ModuleEnum == ModuleTypeEnum.MyTasks, selected.TeamID, selected.StatisticID, false, null);
						mainData.Items = gridData;
					}
					// For Managers the tables are replaced outright, which discards any statistic
					// table added above, and the statistics list is cleared.
					if (selected.ModuleEnum == ModuleTypeEnum.Managers)
					{
						if (IsManagersDashBoard(selected.DelegateID))
						{
							mainData.ABTables = GetTables(principalID, selected.DelegateID, selected.SolutionID, viewItem.Query, false, selected.ModuleEnum, -1, -1);
						}
						else
						{
							Log.Error("No License for managers for user " + selected.DelegateID);
						}
						mainData.Statistics = new List<Statistic>();
					}
				}
                timerAfterGetItems = watch.Elapsed;
                // The DocIDs of whatever grid items were loaded are sent to the dispatcher to look
                // up their locks.
                IEnumerable<long> docIds = mainData.Items.Select(i => i.DocID);
                List<long> lockedItems = WebModal.DispatcherModal.GetLockedItems(docIds);
                mainData.LockedItems = lockedItems;
                // Buttons, settings, lock objects and queues come from the dispatcher only on
                // refresh.
                if (refresh)
                {
                    mainData.Buttons = WebModal.DispatcherModal.GetButtons(selected.DelegateID);
                    mainData.DispatcherSettings = WebModal.DispatcherModal.GetDispatcherSettings(selected.DelegateID);
                    mainData.LockedItemObjectList = WebModal.DispatcherModal.GetLockedItemsObjectList();

                    mainData.ItemsQueues = WebModal.DispatcherModal.GetItemsQueues(selected.DelegateID, mainData.Views);
                }
				timerAfterDispatcher = watch.Elapsed;
                // Without refresh the list was never assigned, so it must exist before AddRange.
                if (mainData.LockedItemObjectList == null)
                    mainData.LockedItemObjectList = new List<DocLock>();

				// Lookup-value locks are added after the dispatcher locks.
				if (!hideDashboard)
                {
					mainData.LockedItemObjectList.AddRange(GetLookupLockedItems(mainData.Items));
				}
				timerAfterGettingLockedObjects = watch.Elapsed;

			}
			catch (LicenseException le)
            {
                Log.Error(le);
                mainData = new MainData()
                {
                    Error = Strings.NoDashboardLicense,
                    PrincipalID = principalID,
                    IsView = true
                };
            }
            catch(Exception ex)
            {
                Log.Error(ex);
                mainData = new MainData()
                {
                    Error = Strings.GeneralError,
                    PrincipalID = principalID,
                    IsView = true
                };
            }
            // Each value is elapsed time since the start, not a step duration: with 40 ms after
            // the license check and 65 ms after the delegate check, that check took 25 ms.
            Log.DebugFormat("Exiting GetData\r\ntimerAfterCheckingLicense: {0}\r\n" +
				"timerAfterCheckingIsPerformingDelegate: {1}\r\ntimerAfterGettingPrincipal: {2}\r\n" +
				"timerAfterRefreshMethods: {3}\r\ntimerAfterGroupCheck: {4}\r\ntimerAfterStatistics: {5}\r\n" +
				"timerAfterGetItems: {6}\r\ntimerAfterDispatcher: {7}\r\ntimerAfterGettingLockedObjects: {8}",
                timerAfterCheckingLicense,
				timerAfterCheckingIsPerformingDelegate,
				timerAfterGettingPrincipal,
				timerAfterRefreshMethods,
				timerAfterGroupCheck,
				timerAfterStatistics,
				timerAfterGetItems,
				timerAfterDispatcher,
				timerAfterGettingLockedObjects);
            return mainData;
        }

		/// <summary>
		/// This is a plain case-sensitive substring test on the whole URL parameter, so any URL
		/// containing HideDashBoard, whatever its value, returns true.
		/// </summary>
		private bool GetHideDashboardFromUrl()
        {
			string fullUrl = HttpContextUtils.GetParameterFromContextParams<string>("URL", String.Empty);

			if (String.IsNullOrEmpty(fullUrl) || !fullUrl.Contains("HideDashBoard"))
				return false;

			return true;
		}

        /// <summary>
        /// Returns true for solution -1. It also returns true when both the solution and the stage
        /// are positive, found, and the stage's dashboard has at least one screen with positive
        /// Type and ID. Every other case returns false, including solution 0 or stage 0.
        /// </summary>
        private bool IsAdvancedDashboard(Selected selected, List<SolutionItem> solutions)
        {
            bool result = false;
            if(selected.SolutionID == -1)
            {
                return true;
            }
            else if (selected.SolutionID > 0 && selected.StageID > 0 && solutions != null)
            {
                
                SolutionItem solutionItem = solutions.Find(s => s.SolutionID == selected.SolutionID);

                if(solutionItem != null)
                {
                    StageItem stageItem = solutionItem.Stages.Find(s => s.StageID == selected.StageID);
                    if (stageItem != null && stageItem.Dashboard != null)
                    {
                        var screensDashboard = stageItem.Dashboard.Screens.Where(s => s.Type > 0 && s.ID > 0);
                        if (screensDashboard.Count() > 0)
                        {
                            result = true;
                        }
                    }
                }
                
            }
            return result;
        }

		/// <summary>
		/// This acts only when both solution and view are 0 and the request carries a non-empty
		/// ExtraParams parameter; it then clears the solution to -1 and picks the first view, if
		/// any.
		/// </summary>
		private void SetDefaultSelectedForExtraData(Selected selected,List<SolutionItem> solutions,List<ViewItem> views)
		{
			if(selected != null)
			{
				if(selected.SolutionID == 0 && selected.ViewID == 0)
				{
					string extraparams = HttpContextUtils.GetParameterFromContextParams<string>("ExtraParams", "");
					if (!string.IsNullOrEmpty(extraparams))
					{
						selected.SolutionID = -1;
						if (views.Count > 0)
						{
							selected.ViewID = views[0].ViewID;
						}
					}
				}
			}
		}

        /// <summary>
        /// This acts only for a performing delegate on refresh. It replaces data.Views with the
        /// views allowed to that delegate and, if the current view is not among them, switches to
        /// the first one, recalculating its dates and updating Selected.ViewID.
        /// </summary>
        private static ViewItem PerformingDelegate(Selected selected, bool refresh, MainData data, bool isPerformingDelegate, PrincipalItem principal, ViewItem viewItem)
        {
            if (isPerformingDelegate && refresh)//load information only when you need to refresh
            {
                data.Views = DashboardModal.Modal.GetAllPerformingDelegateViews(principal.PrincipalID, selected.DelegateID, -1, true);
                if (data.Views.Count > 0)
                {
                    if (data.Views.Where(v => v.ViewID == viewItem.ViewID).ToList().Count == 0) //if view id is 0 or unavailable to performing delegate, change automatically to first view
                    {
                        viewItem = data.Views[0];
                        viewItem.Query.DateRange.RecalcDates();
                        data.Selected.ViewID = viewItem.ViewID;
                    }
                }
                else
                {
                    // An empty view list is refused outright; GetData turns this into a
                    // GeneralError result.
                    throw new System.Security.SecurityException("No Views allowed in this performing delegate");
                }
            }

            return viewItem;
        }

        private List<long> GetTemplatesWithLockLookupFields()
        {
            // Lists templates that have a field with a lock-flagged lookup value; a template can
            // appear more than once, which does not affect the Contains test below.
            string sql = $@"
SELECT TF.TemplateID FROM ABTemplateFields TF
INNER JOIN ABLookupValues LV ON LV.FieldID = TF.FieldID
WHERE LV.Lock = 1
";

            Database db = GetDB(false);
            var list = db.Fetch<long>(sql);
            return list;
        }

        /// <summary>
        /// Returns Disabled DocLocks for the items whose lookup field currently holds a
        /// lock-flagged value. No query runs when there are no items, no such templates, or no item
        /// using one of those templates.
        /// </summary>
        private List<DocLock> GetLookupLockedItems(List<Item> items)
        {
            Log.Debug("Entering GetLookupLockedItems");
            List<long> templatesWithLockLookupFields = GetTemplatesWithLockLookupFields();
            List<DocLock> docLocks = new List<DocLock>();
            if (items.Count > 0 && templatesWithLockLookupFields.Count > 0)
            {
                bool runSql = false;
                Database db = GetDB(false);
                // The batch is sent as written, with no SELECT clause that NPoco would otherwise
                // generate.
                db.EnableAutoSelect = false;
                // NPoco treats @@ as a literal @, so the SQL receives the table variable @Items
                // rather than a parameter.
                string sql = $@"
                DECLARE @@Items Table
                (
                    DocID BIGINT
                ) 
                ";
                int i = 0;
                String delimiter = "";
				items.ForEach(item =>
                {
                    String prefix = "";
					if (templatesWithLockLookupFields.Contains(item.Template.ID))
					{

						// A new INSERT starts every 999 rows, keeping each VALUES list under SQL
						// Server's 1000-row limit. Example: 2000 matching items start inserts at
						// 0, 999 and 1998, giving batches of 999, 999 and 2; the delimiter is
						// reset so a new batch has no leading comma.
						if (i % 999 == 0)
						{
							prefix = @"
						INSERT INTO @@Items
						(
							DocID
						)
						VALUES ";
							delimiter = "";
						}
						sql += $@"{prefix}{delimiter}({item.DocID})";
						delimiter = ",";
						runSql = true;
						i++;
					}

				});
                // Data types 5 and 6 are the lookup kinds checked, and a document matches when its
                // stored IntValue is a lookup ID flagged Lock.
                sql += @"
		
SELECT DISTINCT CF.DocID
FROM ABCustomFields CF
INNER JOIN ABFields F ON F.FieldID = CF.FieldID AND (F.DataType = 5 OR F.DataType = 6)
INNER JOIN ABLookupValues LV ON LV.FieldID = CF.FieldID AND Lock = 1 AND CF.IntValue = LV.LookupID
INNER JOIN @@Items I ON I.DocID = CF.DocID
";
                if (runSql)
                {
                    List<long> ids = db.Fetch<long>(sql);
                    docLocks = ids.ConvertAll(id => new DocLock()
                    {
                        DocID = id,
                        LockType = LockTypeEnum.Disabled
                    });
                }                
            }
            Log.Debug("Exiting GetLookupLockedItems, lockedIDs: " + string.Join(",", docLocks.Select(i => i.DocID)));
            return docLocks;
        }

        /// <summary>
        /// Returns a table only for an existing statistic whose type has a table builder. For other
        /// statistics it adds the needed columns to viewItem through ref and returns null, and it
        /// also returns null when no statistic is selected. The statistic is read with
        /// selected.DelegateID, while the table is built with the delegateID argument.
        /// </summary>
        public ABTable GetStatisticTableOrColumns(long principalID, long delegateID, Selected selected, ref ViewItem viewItem, bool refresh = false)
        {
            ABTable table = null;
            if (selected.StatisticID > 0)//open a statistic     
            {
                Statistic statistic = GetStatistic(selected.DelegateID, selected.StatisticID, refresh);

                if (statistic != null)
                {
					if (TableDelegateDic.ContainsKey(statistic.StatisticType.ToString()))
					{
						// Dates are recalculated before any items are read for the table.
						viewItem.Query.DateRange.RecalcDates();

						long fieldID = -1;
						// SeriesField is read as a field ID; a failed parse sets fieldID to 0, not
						// -1, because TryParse always assigns its out value.
						Int64.TryParse(statistic.SeriesField, out fieldID);
						string fieldName = TemplateModal.Modal.GetFieldNameByID(selected.DelegateID, fieldID);
						SettingsTableItem setting = new SettingsTableItem() { TemplateID = 0, FieldID = fieldID, FieldName = fieldName };
						ServerDashboardModal.GetTableDelegate getTableFromItems = TableDelegateDic[statistic.StatisticType.ToString()];
						List<Item> items = new List<Item>();
						// A type-specific item source is used when one is registered, otherwise
						// the ordinary grid data for the view.
						if (GetItemsForTableDelegateDic.ContainsKey(statistic.StatisticType.ToString()))
						{
							items = GetItemsForTableDelegateDic[statistic.StatisticType.ToString()](principalID, selected.DelegateID, viewItem, selected.SolutionID, false, selected.TeamID, selected.StatisticID, setting);
						}
						else
						{
							items = GetGridData(principalID, selected.DelegateID, viewItem, selected.SolutionID, false, selected.TeamID, selected.StatisticID, false, null);
						}
						table = getTableFromItems(delegateID, items, viewItem, setting);
					}
					else
					{
						// The series and both axis fields, plus the tracked fields, are added to
						// the view so the grid query returns the data the chart needs.
						addViewColumnsIfNeededInStatistic(statistic.SeriesField, ref viewItem);
						addViewColumnsIfNeededInStatistic(statistic.AxisXField, ref viewItem);
						addViewColumnsIfNeededInStatistic(statistic.AxisYField, ref viewItem);
						addViewTrackedFieldsIfNeededInStatistic(delegateID, statistic, ref viewItem);
					}

				}
            }

            return table;
        }
        #endregion
    }
}
