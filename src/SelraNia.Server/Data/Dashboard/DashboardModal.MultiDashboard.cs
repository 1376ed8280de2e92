/*
 * Builds the server-side payloads for dashboard screens: a full legacy dashboard state serialized
 * to JSON, a per-principal map of the module types each ID may open, and, for multi-dashboard
 * tiles, the document IDs a tile shows and the tile's rows for a given set of IDs. Each data path
 * first resolves a view. When the screen or request names a statistic, the statistic's own view
 * replaces the requested one. The view's query or columns are then adjusted before grid data is
 * read. The ID list from the tile-ID method can be passed as ids to the tile-data method, which
 * hands them to GetGridData.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Common.StaticFields;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Security;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {
        /// <summary>
        /// Returns the JSON for a whole dashboard state, or, on any caught failure, a JSON object
        /// with only an error string, the principal as delegate and IsView set. The ref parameters
        /// work both ways: they are normalized here (defaults, license fallback, statistic lookup),
        /// and the caller sees those changes even when an exception is caught, because they are
        /// assigned before the throw points. With solutionID 0, only DashboardType, SolutionID and
        /// PrincipalID are serialized, and that DashboardType is the value passed in, copied before
        /// defaults and the supported-type fallback run.
        /// </summary>
        public string GetOldData(long principalID, ref long delegateID, ref long viewID, ref long solutionID, ref long statisticID, string query,
            bool refresh = false, bool refreshConfig = false, bool dispachMode = false, long groupID = -1, ModuleTypeEnum dashboardType = ModuleTypeEnum.Dashboard, bool isFromMain = false)
        {
            Log.Debug(String.Format("Entering GetData parameters are: principalID: {0}, viewID: {1}, solutionID: {2}, query: {3}, refresh: {4}, dispachMode: {5}, groupID: {6}, dashboardType: {7}",
                principalID, viewID, solutionID, query, refresh, dispachMode, groupID, dashboardType));
            var data = "";
            try
            {
                
                var principal = PrincipalInfo.GetPrincipal(refresh);
                var config = GetConfig(principal);
                var newData = new MainDataOld { DashboardType = dashboardType };
                // groupID is not a ref parameter, so a local copy is handed to GetDefaultValues
                // and copied back; a default group therefore affects this call only, not the
                // caller.
                long tempGroupID = groupID;
                if (isFromMain)
                {
                    // Defaults are taken only when isFromMain is set; the delegate, view,
                    // solution, dashboard type and statistic filled here reach the caller through
                    // the ref parameters.
                    GetDefaultValues(ref delegateID, refresh, ref viewID, ref solutionID, ref tempGroupID, ref dashboardType, ref statisticID);
                }
                groupID = tempGroupID;
                if (delegateID == -1)
                {
                    delegateID = principalID;
                }
                // The delegate's dashboard license is checked first. Without it, the principal's
                // own license is tried, and if that exists the call falls back to the principal,
                // e.g. unlicensed delegate 42 with licensed principal 7 gives delegateID 7. With
                // neither, the LicenseException becomes the NoDashboardLicense response in the
                // first catch.
                var isLicense = DashboardModal.Modal.IsLicenseDashboard(delegateID);
                var isLicenseStatistic = DashboardModal.Modal.IsLicenseStatistics(delegateID);
                if (!isLicense)
                {
                    isLicense = DashboardModal.Modal.IsLicenseDashboard(principalID);
                    if (!isLicense)
                        throw new LicenseException(this.GetType(), this, "You do not have any License"); //no license
                    delegateID = principalID;
                }

                // If the config lists module types for this delegate and the requested type is not
                // among them, the first listed type is used instead; a delegate without an entry
                // keeps the requested type. An entry with an empty list makes the [0] index throw,
                // which the general catch reports as GeneralError.
                if (config.SupportedDashboardTypes != null && config.SupportedDashboardTypes.Count>0 && config.SupportedDashboardTypes.ContainsKey(delegateID)&&
                    !config.SupportedDashboardTypes[delegateID].Contains(dashboardType))
                {
                    dashboardType = config.SupportedDashboardTypes[delegateID][0];
                }

                
                var isPerformingDelegate = false;
                // A delegateID of -10 skips these checks. A delegate that is not one of the
                // principal's own is allowed only as a performing delegate; otherwise delegateID
                // is reset to the principal before the SecurityException, so the caller's ref
                // value holds the principal and the response is GeneralError.
                if (delegateID != -10 && IsDelegate(delegateID) && !IsMyDelegate(delegateID))
                {
                    if (IsMyPerformingDelegate(delegateID))
                        isPerformingDelegate = true;
                    else
                    {
                        delegateID = principalID;
                        throw new SecurityException("Access Denied");
                    }
                }
                // The thread session is set only after the license and access checks, so later
                // lookups run under the checked delegate; DelegatesOf is refreshed on the config's
                // principal object, the one returned as Principal.
                PrincipalInfo.SetThreadSession(delegateID, principalID);
                config.Principal.DelegatesOf = GetPerformingDelegates(config.Principal, refresh);

                newData.SolutionID = solutionID;
                newData.PrincipalID = principalID;
                if (solutionID != 0)
                {
                    var settings = DashboardModal.Modal.GetSettings(principal, refresh);
                    var statistics = DashboardModal.Modal.GetStatistics(delegateID, refresh);
                    // A positive statisticID is checked against this delegate's statistics: with
                    // none available it becomes -1, and getStatisticViewID may change it through
                    // ref. A returned view ID other than -1 overrides the requested viewID. Zero
                    // or negative IDs are normalized to -1.
                    if (statisticID > 0)
                    {
                        if (statistics.Count == 0)
                        {
                            statisticID = -1;
                        }
                        var viewIDFromStatistic = getStatisticViewID(ref statisticID, statistics);
                        if (viewIDFromStatistic != -1)
                            viewID = viewIDFromStatistic;

                    }
                    else
                        statisticID = -1;
                    // Without a positive viewID a new ViewItem is the base, so only a user query,
                    // if given, shapes the data.
                    var view = viewID > 0 ? DashboardModal.Modal.GetView(delegateID, viewID, refresh) : new ViewItem();
                    // Query from user.
                    var isView = string.IsNullOrEmpty(query);
                    if (!string.IsNullOrEmpty(query))
                    {
                        view.Query = JSONHelper.ToObject<QueryItem>(query);
                        FeatureLogic.Instance.LogFeatureUsage(FeatureCode.LopApplyQuery, "0", JSONHelper.ToJSON(query));
                    }
                    // Dates are recalculated on every call, whether the query came from the stored
                    // view or the user, before any grid data is read.
                    view.Query.DateRange.RecalcDates();
                    // The first employee in the query is used when the list is non-empty and that
                    // entry is not -1; otherwise the delegate is used. An employee for whom
                    // IsMyEmployee is false also falls back to the delegate, e.g. Employees [55]
                    // with 55 not one of the delegate's employees gives employeeID = delegateID.
                    var employeeID = (view.Query.Employees != null && view.Query.Employees.Count > 0 && view.Query.Employees[0] != -1) ? view.Query.Employees[0] : delegateID;
                    if (employeeID != delegateID && !IsMyEmployee(employeeID))
                        employeeID = delegateID;
                    
                        // Views are loaded only on refresh; a performing delegate gets its list
                        // from GetAllPerformingDelegateViews, keyed by both the principal's ID and
                        // the delegate's.
                        var views = refresh ? DashboardModal.Modal.GetAllViews(delegateID, -1, true) : new List<ViewItem>();
                    if (isPerformingDelegate)
                    {
                        views = refresh ? DashboardModal.Modal.GetAllPerformingDelegateViews(principal.PrincipalID, delegateID, -1, true) : new List<ViewItem>();
                    }
                    // On refresh, at least one favorite view with DocType Documents must exist, or
                    // the request fails with a SecurityException that the client receives as
                    // GeneralError. Without refresh the list is empty and the check is skipped.
                    if (refresh)
                    {
                        var favoriteViews = views.Where(v => v.IsFavorite == true && v.Query.DocType == DocTypes.Documents).ToList();
                        if (favoriteViews.Count <= 0)
                        {
                            if (isPerformingDelegate)
                            {
                                throw new SecurityException("No Views allowed in this performing delegate");
                            }
                            else
                            {
                                throw new SecurityException("No Views allowed");
                            }
                        }
                    }
                    // Lookup lists are fetched only on refresh, so a plain data call sends empty
                    // lists and null groups. Employees are also loaded in dispatch mode, and
                    // hierarchy employees only for a refreshed Hierarchy dashboard.
                    var solutions = refresh ? DashboardModal.Modal.GetAllSolutions(delegateID, false, true) : new List<SolutionItem>();
                    var groups = refresh ? WebModal.Modal.GetGroups(delegateID) : null;
                    var employees = refresh || dispachMode ? DashboardModal.Modal.GetEmployees(delegateID, true) : new List<EmployeeItem>();
                    var hierarchyEmployees = refresh && dashboardType == ModuleTypeEnum.Hierarchy ? DashboardModal.Modal.GetHierarchyEmployees(delegateID, refresh) : new List<EmployeeItem>();

                    var studioTables = new List<ABTable>();
                    ABTableItem serverColumns = null;
                    if (statisticID > 0)
                    {
                        var currentStatistic = GetStatistic(delegateID, statisticID, refresh);
                        if (currentStatistic != null)
                        {
                            long fieldID = -1;
                            // TryParse writes 0 when the text is not numeric, so a non-numeric
                            // SeriesField yields fieldID 0 rather than the initial -1.
                            long.TryParse(currentStatistic.SeriesField, out fieldID);
                            var FieldName = TemplateModal.Modal.GetFieldNameByID(delegateID, fieldID);
                            var tableSettings = new SettingsTableItem() { TemplateID = 0, FieldID = fieldID, FieldName = FieldName };
                            // Statistic types with a registered table builder get a ready-made
                            // table built from items. Those items come from a type-specific getter
                            // when one is registered, else from plain grid data. Other types
                            // instead have their series and axis fields added to the view as
                            // columns, so those fields are present in the grid data read below.
                            if (TableDelegateDic.ContainsKey(currentStatistic.StatisticType.ToString()))
                            {
                                GetTableDelegate getTableDelegate = TableDelegateDic[currentStatistic.StatisticType.ToString()];
                                var items = new List<Item>();
                                if (GetItemsForTableDelegateDic.ContainsKey(currentStatistic.StatisticType.ToString()))
                                {
                                    items = GetItemsForTableDelegateDic[currentStatistic.StatisticType.ToString()](principalID, employeeID, view, solutionID, dispachMode, groupID, statisticID, null);
                                }
                                else
                                {
                                    items = DashboardModal.Modal.GetGridData(principalID, employeeID, view, solutionID, dispachMode, groupID, statisticID);
                                }
                                var serverResultTable = getTableDelegate(delegateID, items, view, tableSettings);
                                studioTables.Add(serverResultTable);
                            }
                            else
                            {
                                addViewColumnsIfNeededInStatistic(currentStatistic.SeriesField, ref view);
                                addViewColumnsIfNeededInStatistic(currentStatistic.AxisXField, ref view);
                                addViewColumnsIfNeededInStatistic(currentStatistic.AxisYField, ref view);
                            }
                        }
                    }

                    // A Group dashboard without a group takes the first group name's ID, reusing
                    // the groups already loaded on refresh; with no groups it stays -1. Every
                    // other type forces groupID to -1, so only Group dashboards pass a group to
                    // GetGridData.
                    if (dashboardType == ModuleTypeEnum.Group && groupID == -1)
                    {
                        var defaultGroups = groups ?? WebModal.Modal.GetGroups(delegateID);
                        if (defaultGroups != null && defaultGroups.GroupNames.Count > 0)
                            groupID = defaultGroups.GroupNames.First().ID;
                    }
                    if (dashboardType != ModuleTypeEnum.Group)
                    {
                        groupID = -1;
                    }

                    var postScript = "";
                    // The grid read uses the final employee, view query, group and statistic
                    // resolved above.
                    var items2 = DashboardModal.Modal.GetGridData(principalID, employeeID, view, solutionID, dispachMode, groupID, statisticID);
                    var principalP = GetPrincipal(delegateID);
                    var notificationOptions = getDelegateNotificationOptions(principalID, delegateID);
                    // Hierarchy dashboards replace any statistic table built above with the tables
                    // from GetTables.
                    if (dashboardType == ModuleTypeEnum.Hierarchy)
                    {
                        studioTables = GetTables(principal.PrincipalID, delegateID, solutionID, view.Query, false, dashboardType, groupID);
                    }
                    // The whole object is rebuilt here, so values set on the earlier skeleton are
                    // discarded; Principal is sent only on refresh.
                    newData = new MainDataOld()
                    {
                        IsView = isView,
                        PrincipalID = principalID,
                        DelegateID = delegateID,
                        GroupID = groupID,
                        Role = principalP.Role,
                        Roles = principalP.Roles,
                        Views = views,
                        ViewID = viewID,
                        Solutions = solutions,
                        SolutionID = solutionID,
                        Employees = employees,
                        HierarchyEmployees = hierarchyEmployees,
                        ABTables = studioTables,
                        Query = view.Query,
                        Groups = groups,
                        Statistics = statistics,
                        StatisticID = statisticID,
                        Items = items2,
                        Settings = settings,
                        DashboardType = dashboardType,
                        NotificationOptions = (int)notificationOptions,
                        Principal = refresh ? config.Principal : null
                    };
                    if (serverColumns != null || !isLicense)
                    {
                        newData.Items = new List<Item>();
                    }
                    // In dispatch mode, lock state is looked up for the doc IDs of the returned
                    // items. Buttons, dispatcher settings and item queues are loaded only on
                    // refresh, and the queues are computed from the views just placed in newData.
                    if (dispachMode)
                    {
                        var docIDs = ((List<Item>)items2).ConvertAll(i => i.DocID);
                        var lockedItems = WebModal.DispatcherModal.GetLockedItems(docIDs);
                        newData.LockedItems = lockedItems;
                        var buttons = refresh ? WebModal.DispatcherModal.GetButtons(delegateID) : new List<DispatcherButton>();
                        newData.Buttons = buttons;
                        var dispatcherSettings = refresh ? WebModal.DispatcherModal.GetDispatcherSettings(delegateID) : null;
                        newData.DispatcherSettings = dispatcherSettings;
                        var lockedItemObjectList = WebModal.DispatcherModal.GetLockedItemsObjectList();
                        newData.LockedItemObjectList = lockedItemObjectList;
                        var itemsQueues = refresh ? WebModal.DispatcherModal.GetItemsQueues(delegateID, newData.Views) : new List<DispatcherItemsQueue>();
                        newData.ItemsQueues = itemsQueues;
                    }
                    if (refreshConfig)
                    {
                        // The full config is attached only when refreshConfig asks for it.
                        newData.MainConfig = config;
                    }
                }
                // Serialization runs inside the try, so a serialization failure is also reported
                // as GeneralError.
                data = JSONHelper.ToJSONReadOnly(newData, true);
            }
            catch (LicenseException ex)
            {
                // License failures map to their own message; the response names the principal as
                // delegate, whatever delegate was requested.
                Log.Error(ex);
                MainDataOld newData = new MainDataOld { Error = SelraNia.Server.Common.Resources.Strings.NoDashboardLicense, PrincipalID = principalID, DelegateID = principalID, IsView = true };
                return JSONHelper.ToJSON(newData);
            }
            catch (Exception ex)
            {
                // Any other failure, including the access and no-view SecurityExceptions, returns
                // the generic error. Both catches return early, so the response log below runs
                // only on success.
                Log.Error(ex);
                MainDataOld newData = new MainDataOld { Error = SelraNia.Server.Common.Resources.Strings.GeneralError, PrincipalID = principalID, DelegateID = principalID, IsView = true };
                return JSONHelper.ToJSON(newData);
            }

            if (StaticFields.DashboardStaticFields.LogServerResponse)
            {
                Log.Debug("Exiting GetData Default Json: " + data);
            }
            return data;
        }

        /// <summary>
        /// Maps the principal's ID and each ID in DelegatesOf to the module types available to it.
        /// Every type requires a dashboard license: Dashboard always, Group in group mode, Dispatch
        /// when a dispatcher type ID is set, and Hierarchy when the ID is also a manager with a
        /// statistics license. List order is Dashboard, Group, Dispatch, Hierarchy, e.g. a licensed
        /// manager with statistics, in group mode and without a dispatcher, gets [Dashboard, Group,
        /// Hierarchy]. IDs missing from the license maps get an empty list.
        /// </summary>
        public Dictionary<long, List<ModuleTypeEnum>> GetSupportedModulesTypes(PrincipalItem principal)
        {
            var principalIds = new List<long> { principal.PrincipalID };
            Dictionary<long, List<ModuleTypeEnum>> supportedModulesTypesDic = new Dictionary<long, List<ModuleTypeEnum>>();
            principalIds.AddRange(principal.DelegatesOf.Select(d => d.ID));
            bool isInGroup = IsGroupMode();
            string dispatcherTypeID = DispatcherTypeID();
            // The three license maps are built once for the principal before the loop, with the
            // check to apply passed in as a delegate, so each ID needs only dictionary lookups.
            var dashboardLicenseDic = GetLicenseDic(principal, DashboardModal.Modal.IsLicenseDashboard);
            var statisticLicenseDic = GetLicenseDic(principal, DashboardModal.Modal.IsLicenseStatistics);
            var isManagerDic = GetLicenseDic(principal, IsManagersDashBoard);

            foreach (var principalId in principalIds)
            {
                var principal2 = GetPrincipal(principalId);
                // An ID that appears twice, such as the principal also listed in DelegatesOf, is
                // processed once, and the first occurrence wins.
                if (!supportedModulesTypesDic.ContainsKey(principalId))
                {
                    List<ModuleTypeEnum> modulesTypeEnums = new List<ModuleTypeEnum>();
                    if (dashboardLicenseDic.ContainsKey(principalId) && dashboardLicenseDic[principalId])
                        modulesTypeEnums.Add(ModuleTypeEnum.Dashboard);
                    if (isInGroup && dashboardLicenseDic.ContainsKey(principalId) && dashboardLicenseDic[principalId])
                    {
                        modulesTypeEnums.Add(ModuleTypeEnum.Group);
                    }
                    if (dispatcherTypeID != "" && dashboardLicenseDic.ContainsKey(principalId) && dashboardLicenseDic[principalId])
                    {
                        modulesTypeEnums.Add(ModuleTypeEnum.Dispatch);
                    }
                    if (isManagerDic.ContainsKey(principalId) && isManagerDic[principalId] && dashboardLicenseDic.ContainsKey(principalId) &&
                            dashboardLicenseDic[principalId] && statisticLicenseDic.ContainsKey(principalId) && statisticLicenseDic[principalId])
                        modulesTypeEnums.Add(ModuleTypeEnum.Hierarchy);
                    supportedModulesTypesDic[principalId] = modulesTypeEnums;
                }
            }
            return supportedModulesTypesDic;
        }

        /// <summary>
        /// Returns the document IDs one multi-dashboard tile shows, or an empty list when the
        /// screen's view is not found. The screen ID is a view ID, except on Statistics screens,
        /// where it is a statistic ID and that statistic's ViewID is used. count, like the view's
        /// TOPX, can select the sorted path below and is passed to both data paths.
        /// </summary>
        public List<long> GetMultiDashboardOneTileDocIDs(long delegateID, ScreenItem screen, long solutionID, long groupID, List<long> affectingDocIDs, List<Condition> conditions, int count = 0)
        {
            var outDocIds = new List<long>();

            Log.InfoFormat("Entering GetMultiDashboardOneTileDocIDs, delegateID: {0}, screen: {1}", delegateID, $"{{ ID: {screen.ID}, Name: {screen.Name}, Type: {screen.Type} }}");
            var viewID = screen.ID;
            Statistic statistic = null;

            if (screen.Type == (int)ModuleTypeEnum.Statistics)
            {
                statistic = GetStatistic(delegateID, screen.ID, refresh: false);
                if (statistic != null)
                    viewID = statistic.ViewID;
            }

            var tempView = GetView(delegateID, viewID);
            if (tempView != null)
            {
                // The Calendar screen, recognized by its localized name, is set to items due in
                // the next 7 days, whatever date range the stored view has.
                if (screen.Type == (int)ModuleTypeEnum.Calendar && screen.Name == SelraNia.Server.Common.Resources.Strings.Calendar)
                {
                    tempView.Query.DateRange.Days = 7;
                    tempView.Query.DateRange.DateField = "DueDate";
                    tempView.Query.DateRange.Period = PeriodEnum.Next;
                }
                // Caller conditions are added alongside the view's existing ones, creating the
                // list if it is null.
                if (conditions != null && conditions.Count > 0)
                {
                    if (tempView.Query.Conditions == null)
                        tempView.Query.Conditions = new List<ConditionBase>();
                    tempView.Query.Conditions.AddRange(conditions);
                }
                // A list holding only -1 is treated like no list at all and passed on as null.
                if (affectingDocIDs != null && affectingDocIDs.Count == 1 && affectingDocIDs[0] == -1)
                {
                    affectingDocIDs = null;
                }

                Stopwatch stopwatch = Stopwatch.StartNew();
                var isTakenFromGrid = false;
                if (tempView != null && tempView.Query != null)
                {
                    // When the result is limited by TOPX or count and sorted on something other
                    // than NoSort or ModifiedOn, the IDs are taken in order from GetGridItems. In
                    // every other case GetDocIDsByView supplies them.
                    if (tempView.Query.TOPX > 0 || count > 0)
                    {
                        //suppose that when we have top x we don't have default sort
                        if (tempView.Query.Sort[0] != "NoSort" && tempView.Query.Sort[0] != "ModifiedOn")
                        {
                            var gridData = DashboardModal.Modal.GetGridItems(PrincipalInfo.GetPrincipal().PrincipalID, delegateID, tempView, solutionID, false, groupID,
                                statistic != null ? statistic.StatisticID : -1, false, "", null, affectingDocIDs, screen.Relation, false, count);
                            outDocIds = gridData.Select(i => i.DocID).ToList();
                            isTakenFromGrid = true;
                        }
                    }

                }
                if (!isTakenFromGrid)
                {
                    outDocIds = GridLogic.Modal.GetDocIDsByView(delegateID, tempView, -1, false, -1, affectingDocIDs, screen.Relation, count);
                }

                SelraNia.Common.Logging.Log.GetLog().Info($"timer GetDocIDsByView: {stopwatch.Elapsed}");
            }

            Log.InfoFormat("Exiting GetMultiDashboardOneTileDocIDs, delegateID: {0}, screen: {1}", delegateID, $"{{ ID: {screen.ID}, Name: {screen.Name}, Type: {screen.Type} }}");
            return outDocIds;
        }

        /// <summary>
        /// Builds one tile's rows for the given document IDs. The view is resolved as in
        /// GetMultiDashboardOneTileDocIDs, then extended with statistic columns, compare-field
        /// columns and columns for some condition fields before grid data for ids is read. When the
        /// view is not found, a new empty TileData is returned.
        /// </summary>
        public TileData GetMultiDashboardOneTileDataByDocIDs(long delegateID, ScreenItem screen, List<long> ids, long solutionID = -1, long teamID = -1)
        {
            TileData outTileData = new TileData();
            Statistic statistic = new Statistic();
            Log.InfoFormat("Entering GetMultiDashboardOneTileDataByDocIDs, delegateID: {0}, solutionID: {1}, teamID: {2}, screen: {3}",
                delegateID, solutionID, teamID, screen != null ? $"{{ ID: {screen.ID}, Name: {screen.Name}, Type: {screen.Type} }}" : "null");

            var principal = PrincipalInfo.GetPrincipal();
            var statisticID = -1L;
            var viewID = screen.ID;

            // statisticID stays -1 unless the screen is a statistic; it goes into the Selected key
            // and the grid query.
            if (screen.Type == (int)ModuleTypeEnum.Statistics)
            {
                statisticID = screen.ID;
                statistic = GetStatistic(delegateID, statisticID);
                if (statistic != null)
                    viewID = statistic.ViewID;
            }

            var tempView = GetView(delegateID, viewID);
            if (tempView != null)
            {
                // The key describes this tile's selection (Dashboard module, StageID -1) for
                // GetStatisticTableOrColumns, which takes the view by ref and can change it before
                // the grid read.
                Selected key = new Selected
                {
                    DelegateID = delegateID,
                    ModuleKey = (int)ModuleTypeEnum.Dashboard,
                    SolutionID = solutionID,
                    StageID = -1,
                    StatisticID = statisticID,
                    TeamID = teamID,
                    ViewID = viewID
                };

                ABTable serverResultTable = GetStatisticTableOrColumns(principal.PrincipalID, delegateID, key, ref tempView);
                AddColumnsToCompareFields(screen, ref tempView);

                // Only the first three query conditions are inspected. A Condition whose Field
                // parses as a field ID, and whose field has DataType 5 or 6, gets a regular column
                // unless one for that field already exists. Entries that are not Condition, and
                // non-numeric fields, are skipped.
                for (int conditionIndex = 0; tempView.Query.Conditions != null && conditionIndex < tempView.Query.Conditions.Count && conditionIndex < 3; conditionIndex++)
                {
                    long fieldID;
                    var condition = tempView.Query.Conditions[conditionIndex] as Condition;
                    if (condition != null && long.TryParse(condition.Field, out fieldID))
                    {
                        var field = TemplateModal.Modal.GetField(fieldID, null);
                        if (field != null && (field.DataType == 5 || field.DataType == 6))
                        {
                            if (tempView.Columns.Find(c => c.FieldID == fieldID && c.Type == ColumnEnum.RegularColumn) == null)
                            {
                                tempView.Columns.Add(new ColumnItem()
                                {
                                    FieldID = fieldID,
                                    DataType = field.DataType,
                                    Name = field.Name,
                                    Type = ColumnEnum.RegularColumn
                                });
                            }
                        }
                    }
                }

                Stopwatch stopwatch = Stopwatch.StartNew();
                
                // Grid data is limited to the passed ids and uses the tile's team as the group.
                // The two stopwatches time the grid read and the conversion separately for the
                // info log.
                var items = GetGridData(principal.PrincipalID, delegateID, tempView, solutionID, dispachMode: false, groupID: teamID, statisticID, false, ids);
                SelraNia.Common.Logging.Log.GetLog().Info($"timer GetGridData: {stopwatch.Elapsed}");

                stopwatch = Stopwatch.StartNew();

                // Items are reduced to light tile items; the flag tells the conversion whether
                // this is a statistic tile.
                var itemsTile = ConvertToLightItem(items, screen.Type == (int)ModuleTypeEnum.Statistics, tempView);


                SelraNia.Common.Logging.Log.GetLog().Info($"timer ConvertToLightItem: {stopwatch.Elapsed}");



                outTileData = new TileData
                {
                    ID = screen.ID,
                    Type = screen.Type,
                    Items = itemsTile
                };
            }

            Log.InfoFormat("Exiting GetMultiDashboardOneTileDataByDocIDs, data: {0}", $"{{ ID: {outTileData.ID}, Type: {outTileData.Type}, Number of items: {outTileData.Items.Count} }}");
            
            return outTileData;
        }

        /// <summary>
        /// For each same-parent field pair on the screen, adds the child field as a regular column
        /// and the parent field as a compare column when the view lacks them. IDs that do not parse
        /// as numbers, and fields not found in FieldCache, are skipped. The existing-column check
        /// runs against the current Columns for every pair, so a child field repeated across pairs
        /// is added once.
        /// </summary>
        private void AddColumnsToCompareFields(ScreenItem screen, ref ViewItem viewItem)
        {
            Log.Debug("Entering AddColumnsToCompareFields");
            //add columns for compare items
            if (screen.SameParentFields != null && screen.SameParentFields.Count > 0)
            {
                long tempLong;
                foreach (var screenField in screen.SameParentFields)
                {
                    bool success = long.TryParse(screenField.ChildFieldID, out tempLong);

                    if (success)
                    {
                        var childFieldIds = viewItem.Columns.Where(x => x.FieldID != -1 && x.Type == ColumnEnum.RegularColumn).Select(x => x.FieldID);

                        if (!childFieldIds.Contains(tempLong))
                        {
                            // The child column is added with an empty name and the cached field's
                            // data type.
                            var childColumn = SelraNia.Common.Entities.FieldCache.GetField(tempLong);
                            if (childColumn != null)
                                viewItem.Columns.Add(new ColumnItem(tempLong, "", (int)childColumn.DataType, (int)ColumnEnum.RegularColumn));
                        }
                    }

                    success = long.TryParse(screenField.ParentFieldID, out tempLong);
                    if (success)
                    {
                        var parentFiledIds = viewItem.Columns.Where(x => x.FieldID != -1 && x.Type == ColumnEnum.CompareColumn).Select(x => x.FieldID);

                        if (!parentFiledIds.Contains(tempLong))
                        {
                            // The compare column takes its ID from the cached field's EntityID and
                            // its name from the field, with width 0.
                            var parentColumn = SelraNia.Common.Entities.FieldCache.GetField(tempLong);
                            if (parentColumn != null)
                                viewItem.Columns.Add(new ColumnItem()
                                {
                                    FieldID = parentColumn.EntityID,
                                    Name = parentColumn.Name,
                                    Type = ColumnEnum.CompareColumn,
                                    DataType = (int)parentColumn.DataType,
                                    Width = 0
                                });
                        }
                    }
                }
            }
            Log.Debug("Exiting AddColumnsToCompareFields");
        }
    }
}
