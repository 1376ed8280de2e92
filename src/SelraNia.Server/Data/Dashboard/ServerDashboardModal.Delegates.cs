/*
 * Answers dashboard questions about how one principal relates to others, and loads the lists those
 * answers need: whose home page to show, which cross-view reports exist, and which employees,
 * hierarchy employees, groups and reports belong to a principal. Most list loaders share one
 * pattern: read a per-principal key from EntityBaseCache, and on refresh or a miss drop that
 * entry, query SQL Server through Dapper or NPoco, then save the result under the same key.
 * Several Is* checks read those cached lists with refresh off, so they only hit the database on a
 * cache miss. Cross-view reports are read once from a JSON file into a static field that every
 * later call shares. GetReports uses IsDelegate and IsMyDelegate to decide whose reports it may
 * fetch.
 */
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using Dapper;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Common.StaticFields;
using SelraNia.Server.Logic;
using SelraNia.Server.Utilities;
using DbType = System.Data.DbType;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {

        #region Private methods
        
        /// <summary>
        /// Starts from the principal's own HomePage and replaces it only when delegateID names a
        /// different principal and is not -1; the delegate's home page is read as JSON from
        /// ABPrincipals and deserialized. Any exception is logged and rethrown to the caller.
        /// </summary>
        private DashboardItem GetDelegateHomePage(PrincipalItem principal, long delegateID)
        {
            DashboardItem res = (principal).HomePage;

            try
            {
                EmailNotificationOptionsEnum eno = EmailNotificationOptionsEnum.DisableAll;
                //if it's a delegate then show the default untill he changes a setting
                if ((principal).PrincipalID != delegateID && delegateID != -1)
                {
                    NPoco.Database dbEadNew = WebModal.Modal.GetDB(false);
                    string strHomePage = dbEadNew.ExecuteScalar<string>("select HomePage from ABPrincipals where PrincipalID = " + delegateID.ToString());
                    if (!string.IsNullOrEmpty(strHomePage))
                    {
                        res = JSONHelper.ToObject<DashboardItem>(strHomePage);
                    }
                    else
                    {
                        // A missing row or an empty HomePage column yields null rather than the
                        // principal's own page, so callers must cope with a null result when
                        // viewing as a delegate.
                        res = null;
                    }

                }

                Log.Debug("Exiting getDelegateDocumentsNotificationOptions res: " + eno.ToString());
            }
            catch (Exception e)
            {
                Log.Error("GetDelegateHomePage failed!!", e);
                throw e;
            }
            return res;
        }

        #endregion
        #region Cross view reports
        /// <summary>
        /// Resolves a single report from the cached list. ID -1 maps to a built-in report with ID
        /// -1 and a fixed name, but only when at least one report is configured. With an empty
        /// list, -1 reaches Find and gives null, as does any unknown ID. Example: configured IDs
        /// [3, 7]: 7 returns report 7, -1 returns the built-in one, 4 returns null.
        /// </summary>
        public CrossViewReport GetCrossViewReport(long reportID)
        {
            Log.Debug("Entering GetCrossViewReport, reportID: " + reportID);

            List<CrossViewReport> reports = GetCrossViewReports();

            if (reports.Count > 0 && reportID == -1)
            {
                return new CrossViewReport { ID = -1, Name = "דוח סטטיסטי" };
            }

            CrossViewReport report = reports.Find(x => x.ID == reportID);
            Log.Debug("Exiting GetCrossViewReport");
            return report;
        }
        /// <summary>
        /// Loads the report list lazily: the first call fills
        /// StaticFields.DashboardStaticFields.CrossViewReports, and later calls return that same
        /// shared list without touching the file. A missing file or any read or parse error stores
        /// an empty list, which also counts as loaded, so the file is not read again while the
        /// field stays set.
        /// </summary>
        public List<CrossViewReport> GetCrossViewReports()
        {
            Log.Debug("Entering GetCrossViewReports");

            if (StaticFields.DashboardStaticFields.CrossViewReports == null)
            {
                try
                {
                    // PhysicalAppPath defaults to an empty string; Path.Combine then returns just
                    // the file name, which resolves against the process's current directory.
                    string physicalAppPath = HttpContextUtils.GetParameterFromContextParams("PhysicalAppPath", "");
                    string path = System.IO.Path.Combine(physicalAppPath, "CrossViewReports.json");

                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
                    if (fileInfo.Exists)
                    {
                        string text = System.IO.File.ReadAllText(path);

                        StaticFields.DashboardStaticFields.CrossViewReports = JSONHelper.ToObject<List<CrossViewReport>>(text);
                    }
                    else
                    {
                        StaticFields.DashboardStaticFields.CrossViewReports = new List<CrossViewReport>();
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error getting Cross view reports", e);
                    StaticFields.DashboardStaticFields.CrossViewReports = new List<CrossViewReport>();
                }
            }
            Log.Debug("Exiting GetCrossViewReports: [" + string.Join(",", StaticFields.DashboardStaticFields.CrossViewReports.Select(x => x.ID.ToString())) + "]");
            return StaticFields.DashboardStaticFields.CrossViewReports;
        }
        #endregion
        #region delegates/employees
        /// <summary>
        /// Returns the principal's direct employees, cached under the bare principalID. On refresh
        /// or a cache miss the entry is removed, the DASHGetEmployees table-valued function is
        /// queried, and the fresh list is saved. IsMyEmployee reads this list with refresh off.
        /// </summary>
        public List<EmployeeItem> GetEmployees(long principalID, bool refresh)
        {
            Log.Debug("Entering GetDelegates parameters are: " + "principalID: " + principalID + ", refresh: " + refresh);

            List<EmployeeItem> delegateIDs = EntityBaseCache<EmployeeItem>.GetItems(principalID);
            if (refresh || delegateIDs == null)
            {
                EntityBaseCache<EmployeeItem>.RemoveItems(principalID);

                SqlConnection conn = GetConn();
                var parameters = new DynamicParameters();
                parameters.Add("@PrincipalID", principalID, dbType: DbType.Int32, direction: ParameterDirection.Input);
                string sql = $"SELECT * FROM DASHGetEmployees(@PrincipalID)";
                // Buffered query materialized with ToList, so the cached list no longer depends on
                // the open reader.
                delegateIDs = conn.Query<EmployeeItem>(sql, parameters, null, true, null, System.Data.CommandType.Text).ToList();

                EntityBaseCache<EmployeeItem>.SaveItems(principalID, delegateIDs);

            }

            Log.Debug("Exiting GetDelegates delegateIDs: " + string.Join(", ", delegateIDs.Select(x => x.ID.ToString()).ToArray()));

            return delegateIDs;
        }

        /// <summary>
        /// Same load-and-cache pattern as GetEmployees, but queries DASHGetHierarchyEmployees and
        /// uses a "HierarchyEmployees_" prefixed key so its entries don't collide with GetEmployees
        /// entries in the same EmployeeItem cache. Example: principal 42 is cached under
        /// "HierarchyEmployees_42". IsMyIndirectEmployee reads this list.
        /// </summary>
        private List<EmployeeItem> GetHierarchyEmployees(long principalID, bool refresh)
        {
            Log.Debug("Entering GetHierarchyEmployees parameters are: " + "principalID: " + principalID + ", refresh: " + refresh);

            List<EmployeeItem> delegateIDs = EntityBaseCache<EmployeeItem>.GetItems("HierarchyEmployees_" + principalID);
            if (refresh || delegateIDs == null)
            {

                EntityBaseCache<EmployeeItem>.RemoveItems("HierarchyEmployees_" + principalID);

                SqlConnection conn = GetConn();
                var parameters = new DynamicParameters();
                parameters.Add("@PrincipalID", principalID, dbType: DbType.Int32, direction: ParameterDirection.Input);
                string sql = $"SELECT * FROM DASHGetHierarchyEmployees(@PrincipalID)";
                delegateIDs = conn.Query<EmployeeItem>(sql, parameters, null, true, null, System.Data.CommandType.Text).ToList();

                EntityBaseCache<EmployeeItem>.SaveItems("HierarchyEmployees_" + principalID, delegateIDs);

            }

            Log.Debug("Exiting GetHierarchyEmployees delegateIDs: " + string.Join(", ", delegateIDs.Select(x => x.ID.ToString()).ToArray()));

            return delegateIDs;
        }

        #endregion

        #region Groups
        /// <summary>
        /// Returns a group ID to name map for the principal. The key includes managerOnly, so both
        /// variants are cached side by side: principal 42 uses "Groups_42_True" and
        /// "Groups_42_False". On refresh or a miss the groups come from WebModal's GetGroups and
        /// are rebuilt into a dictionary before saving.
        /// </summary>
        public Dictionary<long, string> GetGroups(long principalID, bool refresh, bool managerOnly)
        {
            Log.Debug("Entering GetGroups parameters are: " + "principalID: " + principalID + ", refresh: " + refresh + ", managerOnly: " + managerOnly);

            Dictionary<long, string> groups = EntityBaseCache<Dictionary<long, string>>.GetItem("Groups_" + principalID + "_" + managerOnly);
            if (refresh || groups == null)
            {
                EntityBaseCache<Dictionary<long, string>>.RemoveItem("Groups_" + principalID + "_" + managerOnly);

                List<DelegateItem> d = Server.Data.Dashboard.WebModal.Modal.GetGroups(principalID, managerOnly).GroupNames;
                groups = new Dictionary<long, string>();
                d.ForEach(delegate (DelegateItem group)
                {
                    // If the source repeats a group ID, the first name wins; Dictionary.Add would
                    // otherwise throw on the duplicate key.
                    if (!groups.ContainsKey(group.ID))
                    {

                        groups.Add(group.ID, group.Name);
                    }

                });
                EntityBaseCache<Dictionary<long, string>>.SaveItem("Groups_" + principalID + "_" + managerOnly, groups);
            }
            Log.Debug("Exiting GetGroups groupIDs: " + string.Join(", ", groups.Select(x => x.Key.ToString()).ToArray()));
            return groups;

        }
        #endregion
        #region Is "my" object
        /// <summary>
        /// Returns true when principalID names someone other than the supplied or current
        /// principal; it checks identity only, not any delegation link. The value -1 is first
        /// mapped to the current principal. Example: current user 5: -1 becomes 5 and gives false,
        /// while 9 gives true.
        /// </summary>
        public bool IsDelegate(long principalID, PrincipalItem principalItem = null)
        {
            Log.Debug("Entering IsDelegate parameters are: " + "principalID: " + principalID);

            if (principalItem == null)
            {
                principalItem = PrincipalInfo.GetPrincipal(false, false);
            }
            principalID = principalID == -1 ? (principalItem).PrincipalID : principalID;

            Log.Debug("Exiting IsDelegate delegateID: " + principalID + ", currentUserID: " + (principalItem).PrincipalID);

            return (principalItem).PrincipalID != principalID;

        }
        /// <summary>
        /// Looks up principalID among the current principal's delegates from GetDelegates with
        /// refresh off. The entry must also have UserType Full_Manager, so a listed delegate of any
        /// other user type gives false.
        /// </summary>
        public bool IsMyDelegate(long principalID, PrincipalItem principalItem = null)
        {
            Log.Debug("Entering IsMyDelegate parameters are: " + "principalID: " + principalID);

            if (principalItem == null)
            {
                principalItem = PrincipalInfo.GetPrincipal(false, false);
            }
            List<DelegateItem> delegateIDs = GetDelegates((principalItem).PrincipalID, false);

            bool result = delegateIDs.Exists(i => i.ID == principalID && i.UserType == (int)SelraNia.Common.Types.UserType.Full_Manager);

            Log.Debug("Exiting IsMyDelegate parameters are: " + "principalID: " + principalID + ", return: " + result.ToString());
            return result;

        }

        /// <summary>
        /// Here principalID is the group owner, not the subject being checked. Group -1 returns
        /// false at once without loading groups; otherwise the answer is whether groupID is a key
        /// in the cached map for the given managerOnly variant.
        /// </summary>
        public bool IsMyGroup(long groupID, long principalID, bool managerOnly = false)
        {
            Log.Debug("Entering IsMyGroup parameters are: " + "principalID: " + principalID + ", groupID: " + groupID + " , managerOnly: " + managerOnly);

            if (groupID == -1)
            {
                Log.Debug("Exiting IsMyGroup parameters are: " + "principalID: " + principalID + ", return: " + false.ToString());
                return false;
            }
            Dictionary<long, string> groupIDs = GetGroups(principalID, false, managerOnly);

            bool result = groupIDs.ContainsKey(groupID);
            Log.Debug("Exiting IsMyGroup parameters are: " + "principalID: " + principalID + ", return: " + (result).ToString());

            return result;

        }
        /// <summary>
        /// True when principalID is among the direct employees of the supplied or current
        /// principal, using the cached GetEmployees list.
        /// </summary>
        public bool IsMyEmployee(long principalID, PrincipalItem principalItem = null)
        {
            Log.Debug("Entering IsMyEmployee parameters are: " + "principalID: " + principalID);
            if (principalItem == null)
            {
                principalItem = PrincipalInfo.GetPrincipal(false, false);
            }
            List<EmployeeItem> delegateIDs = GetEmployees((principalItem).PrincipalID, false);

            bool result = delegateIDs.Exists(i => i.ID == principalID);

            Log.Debug("Entering IsMyEmployee parameters are: " + "principalID: " + principalID + ", return: " + (result).ToString());

            return result;

        }

        /// <summary>
        /// Same test as IsMyEmployee, but against the hierarchy list from GetHierarchyEmployees.
        /// </summary>
        public bool IsMyIndirectEmployee(long principalID, PrincipalItem principalItem = null)
        {
            Log.Debug("Entering IsMyIndirectEmployee parameters are: " + "principalID: " + principalID);
            if (principalItem == null)
            {
                principalItem = PrincipalInfo.GetPrincipal(false, false);
            }
            List<EmployeeItem> delegateIDs = GetHierarchyEmployees((principalItem).PrincipalID, false);

            bool result = delegateIDs.Where(i => i.ID == principalID).ToList().Count > 0;

            Log.Debug("Exiting IsMyIndirectEmployee parameters are: " + "principalID: " + principalID + ", return: " + (result).ToString());
            return result;
        }

        private bool IsMyDelegateOrEmployee(long principalID, PrincipalItem principalItem = null)
        {
            Log.Debug("Entering IsMyDelegateOrEmployee parameters are: " + "principalID: " + principalID);

            // The || short-circuits, so the employee list is loaded only when the delegate check
            // fails.
            bool result = IsMyDelegate(principalID, principalItem) || IsMyEmployee(principalID, principalItem);
            Log.Debug("Entering IsMyEmployee parameters are: " + "principalID: " + principalID + ", return:" + result.ToString());

            return result;
        }

        /// <summary>
        /// True only when the principal is among the document's process managers and its Role
        /// string parses to a UserRoleEnum value found in UserLogic.AllowedProcessManagerRoles. Any
        /// exception is logged and the method returns false instead of propagating.
        /// </summary>
        public bool IsProcessManagerByDocID(PrincipalItem principal, long docID)
        {

            bool res = false;

            Log.Debug($"Entering IsProcessManager by docID parameters are: principalID: {(principal).PrincipalID}, docID: {docID}");

            try
            {
                List<long> processManagers = Server.Data.Dashboard.TemplateModal.Modal.GetProcessManagersByDocID(docID);
                res = processManagers.Contains((principal).PrincipalID);

                // if not admin not allowed
                if (res)
                {
                    UserRoleEnum userRole;
                    // A role string that doesn't parse to the enum makes TryParse fail, which the
                    // next check treats as not allowed.
                    bool ifEnumUserRoleExists = Enum.TryParse(principal.Role, out userRole);

                    if (!ifEnumUserRoleExists ||
                         !UserLogic.AllowedProcessManagerRoles.Contains(userRole))
                    {
                        Log.Debug($"IsProcessManager - Principal role is not in  allowed process manager roles. principalID:{(principal).PrincipalID}, role:{principal.Role}");
                        res = false;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error("IsProcessManager by docID failed!!!" + ex);
            }

            Log.Debug("Exiting IsProcessManager by docID return: " + res.ToString());

            return res;
        }



        /// <summary>
        /// Non-positive template IDs return false before any lookup. The template is fetched on
        /// behalf of a constructed admin principal with ID 1, while the process-manager test itself
        /// runs against the principal loaded for principalID. Exceptions are logged and give false.
        /// </summary>
        public bool IsProcessManager(long principalID, long templateID)
        {
            if (templateID <= 0)
            {
                return false;
            }

            bool res = false;

            Log.Debug("Entering IsProcessManager parameters are: " + "principalID: " + principalID + ", templateID: " + templateID);
            try
            {
                PrincipalItem p1 = new PrincipalItem { PrincipalID = 1, Role = UserRoleEnum.admin.ToString() };
                var template = Server.Data.Dashboard.TemplateModal.Modal.GetTemplate(p1, p1.PrincipalID, templateID, false);
                var principal = GetPrincipal(principalID, false, false);

                return (template).IsProcessManager(principal);

            }
            catch (Exception ex)
            {
                Log.Error("IsProcessManager failed!!!" + ex);
            }

            // Reached only after an exception, since the successful path returns from inside the
            // try.
            Log.Debug("Exiting IsProcessManager return: " + res.ToString());

            return res;
        }
        /// <summary>
        /// Admins pass by exact string match against the admin role name, with no list queries;
        /// anyone else needs principalID to be their Full_Manager delegate or direct employee.
        /// Example: role "admin" gives true for any principalID.
        /// </summary>
        public bool IsAuthorized(long principalID, PrincipalItem principalItem = null)
        {
            Log.Debug("Entering IsAuthorized parameters are: " + "principalID: " + principalID);

            if (principalItem == null)
            {
                principalItem = PrincipalInfo.GetPrincipal(false, false);
            }
            bool result = (principalItem).Role == UserRoleEnum.admin.ToString() || IsMyDelegateOrEmployee(principalID, principalItem);

            Log.Debug("Entering IsAuthorized parameters are: " + "principalID: " + principalID + ", return: " + result.ToString());

            return result;

        }
        /// <summary>
        /// Checks the performing-delegate list from GetPerformingDelegates and requires UserType
        /// Delegate, unlike IsMyDelegate, which requires Full_Manager.
        /// </summary>
        public bool IsMyPerformingDelegate(long principalID, PrincipalItem principalItem = null)
        {
            Log.Debug("Entering IsMyPerformingDelegate parameters are: " + "principalID: " + principalID);
            if (principalItem == null)
            {
                principalItem = PrincipalInfo.GetPrincipal(false, false);
            }
            List<DelegateItem> delegateIDs = GetPerformingDelegates(principalItem, false);
            bool result = delegateIDs.Exists(i => i.ID == principalID && i.UserType == (int)SelraNia.Common.Types.UserType.Delegate);

            Log.Debug("Exiting IsMyPerformingDelegate parameters are: " + "principalID: " + principalID + ", return: " + result.ToString());
            return result;

        }



        #endregion
        #region Reports

        /// <summary>
        /// Loads the reports of principalID for a solution, caching them under
        /// "principalID_solutionID" and reloading through the DASHGetReports stored procedure on
        /// refresh or a miss.
        /// </summary>
        public List<ReportItem> GetReports(long principalID, long solutionID, bool refresh, bool onlyFavorites)
        {
            Log.Debug("Entering GetReports parameters are: " + "principalID: " + principalID + ", solutionID: " + solutionID + ", refresh: " + refresh + ", onlyFavorites: " + onlyFavorites);

            List<ReportItem> items = new List<ReportItem>();
            try
            {
                PrincipalItem currentUserItem = PrincipalInfo.GetPrincipal(false, false);
                // in order to get reports on a delegate the current user must be the delegate
                if (IsDelegate(principalID) && !IsMyDelegate(principalID))
                {
                    principalID = (currentUserItem).PrincipalID;
                }
                string key = principalID + "_" + solutionID;
                items = EntityBaseCache<ReportItem>.GetItems(key);
                if (refresh || items == null)
                {
                    EntityBaseCache<ReportItem>.RemoveItems(key);

                    SqlConnection conn = GetConn();
                    var parameters = new DynamicParameters();
                    parameters.Add("@PrincipalID", principalID, dbType: DbType.Int32, direction: ParameterDirection.Input);
                    parameters.Add("@SolutionID", solutionID, dbType: DbType.Int32, direction: ParameterDirection.Input);
                    // The stored procedure takes the favorites flag as an integer, 1 or 0.
                    parameters.Add("@OnlyFavorites", onlyFavorites ? 1 : 0, dbType: DbType.Int32, direction: ParameterDirection.Input);
                    items = conn.Query<ReportItem>("DASHGetReports", parameters, null, true, null, System.Data.CommandType.StoredProcedure).ToList();

                    EntityBaseCache<ReportItem>.SaveItems(key, items);

                }

                Log.Debug("Exiting GetReports " + "principalIDs: " + principalID + ", ReportIDs: " + string.Join(", ", items.Select(x => x.ID.ToString()).ToArray()));


            }
            catch (Exception e)
            {
                // Failures go to the dashboard handler, and the method returns whatever items held
                // at that point, starting from an empty list.
                Server.Data.Dashboard.DashboardModal.Modal.handleException(principalID, e);
            }
            return items;
        }
        #endregion


        /// <summary>
        /// Only the ByManagers dashboard type adds a table, built by GetItemsByManagersTables for
        /// the Tasks module with the given delegate, solution and query. Every other type returns
        /// an empty list.
        /// </summary>
        public List<ABTable> GetTables(long principalID, long delegateID, long solutionID, QueryItem queryItem, bool showItems, ModuleTypeEnum dashboardType, long groupID = -1, long statisticID = -1)
        {
            var principal = new PrincipalItem() { PrincipalID = principalID };
            SettingsItem s1 = GetSettings(principal, false);


            List<ABTable> tables = new List<ABTable>();


            QueryItem clonedQuery = queryItem;

            if (dashboardType == ModuleTypeEnum.ByManagers)
            {
                ABTable itemsByManagers = GetItemsByManagersTables(principalID, delegateID, solutionID, clonedQuery, false, -1, null, -1, -1, ModuleTypeEnum.Tasks, false);
                tables.Add(itemsByManagers);
            }

            return tables;
        }

    }
}
