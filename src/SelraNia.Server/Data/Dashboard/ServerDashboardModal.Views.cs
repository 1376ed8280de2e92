/*
 * Manages dashboard views for a principal: it remembers the last opened view in a cookie, loads
 * views from the database and caches them, and saves them with permission checks. GetAllViews runs
 * the DASHGetAllViews stored procedure and applies the principal's saved column widths. It caches
 * the whole list under GetViewsCacheKey and each view under GetViewCacheKey. GetView reads that
 * per-view entry and compares its TStamp with the ABViews row, rebuilding the whole list when the
 * entry is missing or stale. SaveView writes through DASHSaveView, clears both cache entries, and
 * finally calls GetView with refresh so the returned view is the stored one.
 */
using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Logic;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Forms;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using Dapper;
using NPoco;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using DbType = System.Data.DbType;

namespace SelraNia.Server.Data.Dashboard
{
	public partial class ServerDashboardModal : BaseModal
	{
		/// <summary>
		/// Returns NO_NOTIFICATIONS unless a separate delegate is given. Otherwise it reads the
		/// ABPrincipalRight rows where the delegate is PrincipalID and the principal is
		/// PrincipalIDWithRights. Only the first row counts, and a null option on it also keeps the
		/// default.
		/// </summary>
		public EmailNotificationOptionsEnum getDelegateDocumentsNotificationOptions(long principalID, long delegateID)
		{
			Log.Debug("Entering getDelegateDocumentsNotificationOptions parameters are: principalID: " + principalID + ", delegateID: " + delegateID);
						EmailNotificationOptionsEnum res = EmailNotificationOptionsEnum.NO_NOTIFICATIONS;
			// For example, principal 5 with delegate 5 or delegate -1 skips the database entirely.
			if (principalID != delegateID && delegateID != -1)
			{
				var DB = WebModal.Modal.GetDB();
				List<ABPrincipalRight> principalRight = DB.FetchWhere<ABPrincipalRight>(x => x.PrincipalID == delegateID && x.PrincipalIDWithRights == principalID);
				if (principalRight.Count > 0)
				{
					if (principalRight[0].DocumentsEmailNotificationOptions.HasValue)
					{
						res = (EmailNotificationOptionsEnum)principalRight[0].DocumentsEmailNotificationOptions.Value;
					}
				}
			}
			Log.Debug("Exiting getDelegateDocumentsNotificationOptions res: " + res.ToString());
			return res;
		}
		/// <summary>
		/// Writes nothing when viewID is zero or less. The cookie holds six pipe-separated fields
		/// in the order GetCookie reads them back. For example, delegate 5, solution 3, view 12,
		/// group -1, a dashboard type of value 1 and statistic -1 give "5|3|12|-1|1|-1". The cookie
		/// expires one month after the current local time.
		/// </summary>
		public void SaveCookie(HttpContext context, long delegateID, long solutionID, long viewID, long groupID, ModuleTypeEnum dashboardType, long statisticID)
		{
			Log.Debug("Entering SaveCookie parameters are: viewID: " + viewID + ", solutionID: " + solutionID + ", groupID: " + groupID + ", dashboardType: " + dashboardType + "");
			if (viewID > 0)
			{
				// Removing the cookie before adding it leaves one ABSaveView cookie on the
				// response, even if one was already set during this request.
				context.Response.Cookies.Remove("ABSaveView");
				HttpCookie mod = new HttpCookie("ABSaveView");
				mod.Value = delegateID + "|" + solutionID + "|" + viewID + "|" + groupID + "|" + (int)dashboardType + "|" + statisticID;
				mod.Expires = DateTime.Now.AddMonths(1);
				context.Response.Cookies.Add(mod);
			}
			Log.Debug("Exiting SaveCookie");
		}

		/// <summary>
		/// Parses the ABSaveView cookie by position. A missing trailing field keeps its default. An
		/// unparsable field becomes 0, because TryParse sets its out value to 0 on failure, so it
		/// does not fall back to the default.
		/// </summary>
		public void GetCookie(out long delegateID, out long solutionID, out long viewID, out long groupID, out ModuleTypeEnum dashboardType, out long statisticID)
		{
			Log.Debug("Entering GetCookie");
			HttpCookie ABSaveViewCookie = HttpContextUtils.GetParameterFromContextParams<HttpCookie>("ABSaveView");
			// These defaults are returned as they are when the cookie is absent or its value is
			// empty.
			delegateID = -1;
			solutionID = -2;
			viewID = 1;
			groupID = -1;
			dashboardType = ModuleTypeEnum.VIEW;
			statisticID = -1;

			if (ABSaveViewCookie != null && !string.IsNullOrEmpty(ABSaveViewCookie.Value))
			{
				try
				{
					// A shorter value such as "5|3|12" fills delegateID, solutionID and viewID
					// only; groupID, dashboardType and statisticID keep their defaults.
					string[] splits = ABSaveViewCookie.Value.Split('|');
					if (splits.Length > 0)
					{
						long.TryParse(splits[0], out delegateID);
					}

					if (splits.Length > 1)
					{
						long.TryParse(splits[1], out solutionID);
					}

					if (splits.Length > 2)
					{
						long.TryParse(splits[2], out viewID);
					}

					if (splits.Length > 3)
					{
						long.TryParse(splits[3], out groupID);
					}

					if (splits.Length > 4)
					{
						int tmp = 0;
						int.TryParse(splits[4], out tmp);
						// Any parsed integer is cast to ModuleTypeEnum without a range check, and
						// a failed parse gives (ModuleTypeEnum)0.
						dashboardType = (ModuleTypeEnum)tmp;
					}

					if (splits.Length > 5)
					{
						long.TryParse(splits[5], out statisticID);
					}
				}
				catch (Exception e)
				{
						//this can happen
					}
			}

			Log.Debug("Exiting GetCookie ViewID: " + viewID + ", SolutionID: " + solutionID + ", groupID: " + groupID + ", dashboardType: " + dashboardType + ", statisticID: " + statisticID);
		}

		private string GetViewsCacheKey(long principalID)
		{
			// The key for the principal's full view list, which GetAllViews reads and rebuilds and
			// SaveView clears.
			return viewsCacheKey + principalID;
		}

		private string GetViewCacheKey(long principalID, long viewID)
		{
			// The key for one cached view, e.g. principal 7 and view 12 give "View_7_12";
			// GetAllViews fills it and GetView reads it.
			return "View_" + principalID + "_" + viewID;
		}

		private string GetPerformingDelegateViewsCacheKey(long principalID, long delegateID)
		{
			// The key for a performing delegate's view list, made of the principal ID, an
			// underscore and the delegate ID after the prefix.
			return performingDelegatesViewsCacheKey + principalID + "_" + delegateID;
		}

		/// <summary>
		/// Get views and statistic that are public, active and do not belong to any group (like views that created when user logged-in by SSO)
		/// </summary>
		/// <returns></returns>
		public List<ViewOrStatisticItem> GetAllActiveViewsAndStatistics()
		{
			Log.Debug("Entering GetAllActiveViewsAndStatistics");
			List<ViewOrStatisticItem> viewes;
			var DB = GetDB();

			// Rows of Type 1 are views and rows of Type 2 are statistics. Views are excluded when
			// their creator appears as a positive GroupID in ABGroupMembers. UNION ALL keeps every
			// row without removing duplicates.
			viewes = DB.Fetch<ViewOrStatisticItem>(@"SELECT V.ViewID AS ID, V.Name, 1 AS [Type], V.IsSolutionsOnly
FROM ABViews V
WHERE V.IsPublic = 1 AND V.Active = 1 AND V.CreatedBy NOT IN (SELECT DISTINCT GroupID FROM ABGroupMembers WHERE GroupID > 0)
UNION ALL
SELECT S.StatisticID, S.Name, 2, S.IsSolutionsOnly
FROM ABStatistics S
WHERE S.IsPublic = 1 AND S.Active = 1");
			// The log splits the single result back into view IDs and statistic IDs using the Type
			// column.
			Log.Debug("Exiting GetAllActiveViewsAndStatistics, Views are: " + string.Join(",", viewes.Where(v => v.Type == 1).Select(v => v.ID.ToString())) + " Statistics are: " + string.Join(",", viewes.Where(v => v.Type == 2).Select(v => v.ID.ToString())));

			return viewes;
		}

		/// <summary>
		/// Gets all the views available for the principal
		/// Each of the views retrieved is cached separately, and the original view object that has all the views is cached as well for future use
		/// </summary>
		/// <param name="principalID"></param>
		/// <returns></returns>
		public List<ViewItem> GetAllViews(long principalID, bool refresh)
		{
			Log.Debug("Entering GetAllViews parameters are: principalID: " + principalID + ", refresh: " + refresh);
			string viewsCacheKey;
			List<ViewItem> viewes;

			// The lock makes the cache check and rebuild one step, so two callers cannot both
			// rebuild and overwrite the same entries at once.
			lock (GetAllViewsLock)
			{
				// A principalID of -1 means the current principal, and the resolved ID is used for
				// every cache key below.
				if (principalID == -1)
				{
					var principal = SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.GetPrincipal();
					principalID = principal.PrincipalID;
				}

				viewsCacheKey = GetViewsCacheKey(principalID);
				viewes = EntityBaseCache<ViewItem>.GetItems(viewsCacheKey);

				// Rebuilds when the caller asks for it or when nothing is cached. The old list
				// entry is removed first; per-view entries are overwritten one by one as they are
				// saved below.
				if (refresh || viewes == null)
				{
					EntityBaseCache<ViewItem>.RemoveItems(viewsCacheKey);                

					Databases dbConfig = new Databases();
					SqlConnection db = new SqlConnection(dbConfig.SelraNia);
					var parameters = new DynamicParameters();
					parameters.Add("@CreatedBy", principalID, dbType: DbType.Int64, direction: ParameterDirection.Input);
					// The stored procedure receives only the principal as @CreatedBy, and the rows
					// come back with their query and columns still in serialized form.
					viewes = db.Query<ViewItem>("DASHGetAllViews", param: parameters, commandType: CommandType.StoredProcedure).ToList<ViewItem>();

					//load saved view width for each displayed view
					var query = @"
						SELECT 
							*
						FROM ABViewWidth
						WHERE PrincipalID = @PrincipalID
					";
					var parameters3 = new DynamicParameters();
					parameters3.Add("@PrincipalID", principalID, dbType: DbType.Int32, direction: ParameterDirection.Input);
					Dictionary<long, string> viewToSave = new Dictionary<long, string>();							
					var viewWidthSave = db.Query<ABViewWidth>(query, param: parameters3).ToList<ABViewWidth>();
					// Saved widths are indexed by ViewID. If a view has more than one ABViewWidth
					// row, only the first row read is used.
					foreach (var viewWidthSaveConfig in viewWidthSave)
					{
						if (!viewToSave.ContainsKey(viewWidthSaveConfig.ViewID))
						{
							viewToSave.Add(viewWidthSaveConfig.ViewID, viewWidthSaveConfig.widthJSON);
						}
					}

					foreach (var view in viewes)
					{
						// Deserialize must run first, because the width matching below reads
						// view.Columns.
						view.Deserialize();
						//load view width
						if (viewToSave.ContainsKey(view.ViewID))
						{
							List<ColumnWidth> viewConfig = viewToSave[view.ViewID].ToObject<List<ColumnWidth>>();

							//convert column width list to map
							Dictionary<string, long> columnConfig = new Dictionary<string, long>();
							foreach (var column in viewConfig)
							{
								// A column is identified by type, field ID and name. For example,
								// type 2, field 15 and name "Amount" give "2_15_Amount". A
								// repeated key keeps the first width.
								var key = column.Type + "_" + column.FieldID.ToString() + "_" + column.Name.ToString();
								if (!columnConfig.ContainsKey(key))
								{
									columnConfig.Add(key, column.Width);
								}
							}

							//update column width
							for (int col = 0; col < view.Columns.Count; col++)
							{
								if (columnConfig.ContainsKey(view.Columns[col].Type.ToString() + "_" + view.Columns[col].FieldID.ToString() + "_" + view.Columns[col].Name.ToString()))
								{
									view.Columns[col].Width = columnConfig[view.Columns[col].Type.ToString() + "_" + view.Columns[col].FieldID.ToString() + "_" + view.Columns[col].Name.ToString()];
								}
							}							
						}

						// Caches each view separately under its per-view key, which is the entry
						// GetView looks up.
						EntityBaseCache<ViewItem>.SaveItem(GetViewCacheKey(principalID, view.ViewID), view);
					}

					EntityBaseCache<ViewItem>.SaveItems(viewsCacheKey, viewes);
				}				
			}

			Log.Debug("Exiting GetAllViews ViewIDs: " + string.Join(", ", viewes.Select(x => x.ViewID.ToString()).ToArray<string>()));
			return viewes;
		}
		/// <summary>
		/// Wraps the two-argument overload with exception handling, so on failure it returns an
		/// empty list instead of throwing. solutionID is only written to the log.
		/// </summary>
		public List<ViewItem> GetAllViews(long principalID, long solutionID, bool refresh = false)
		{
			Log.Debug("Entering GetAllViews parameters are: principalID: " + principalID + ", solutionID: " + solutionID + ", refresh: " + refresh + "");
			List<ViewItem> viewes = new List<ViewItem>();

			try
			{
				viewes = GetAllViews(principalID, refresh);
				Log.Debug("Exiting GetAllViews userID: " + principalID + ", ViewIDs: " + string.Join(", ", viewes.Select(x => x.ViewID.ToString()).ToArray<string>()));
			}
			catch (Exception e)
			{
				DashboardModal.Modal.handleException(principalID, e);
			}

			return viewes;
		}

		/// <summary>
		/// Get all performing delegates views. Fills query and columns strucutre - but not inner arrays.
		/// </summary>
		/// <param name="principalID">The user who performs this request</param>
		/// <param name="delegateID">The delegate whose performing views are requested</param>
		/// <param name="solutionID">Solution ID</param>
		/// <returns></returns>
		public List<ViewItem> GetAllPerformingDelegateViews(long principalID, long delegateID, long solutionID, bool refresh)
		{
			Log.Debug("Entering GetAllPerformingDelegateViews parameters are: principalID: " + principalID + ", delegateID: " + delegateID + ", solutionID: " + solutionID + ", refresh: " + refresh);
			List<ViewItem> views = new List<ViewItem>();

			try
			{
				// Cached per principal and delegate pair, separate from the principal's own view
				// list.
				var viewsCacheKey = GetPerformingDelegateViewsCacheKey(principalID, delegateID);
				views = EntityBaseCache<ViewItem>.GetItems(viewsCacheKey);

				if (refresh || views == null)
				{
					EntityBaseCache<ViewItem>.RemoveItems(viewsCacheKey);
					var DB = GetDB();
					var sql = StoredProcedures.SelraNia.DASHGetALLPerformingDelegateViews(principalID, delegateID);
					views = DB.Fetch<ViewItem>(sql);

					//second part of deserialize (when multiple columns should be converted to strings once)
					foreach (var view in views)
					{
						view.Deserialize();
						// Each view is cached under its bare ViewID, not under GetViewCacheKey, so
						// GetView does not read these entries.
						EntityBaseCache<ViewItem>.SaveItem(view.ViewID, view);
					}

					EntityBaseCache<ViewItem>.SaveItems(viewsCacheKey, views);
				}

				Log.Debug("Exiting GetAllPerformingDelegateViews userID: " + principalID + ", ViewIDs: " + string.Join(", ", views.Select(x => x.ViewID.ToString()).ToArray<string>()));
			}
			catch (Exception e)
			{
				// After a failure, the method returns whatever the list held when the exception
				// was raised.
				DashboardModal.Modal.handleException(principalID, e);
			}

			return views;
		}

		/// <summary>
		/// Get View by ViewID. Returns a full view with columns/query arrays. If requested view is from cache then don't deserialize
		/// </summary>
		/// <param name="userID"></param>
		/// <param name="viewID"></param>
		/// <param name="loadQueryTemplatesAndFilldate">Puts the query's templates (Types) into StringTypes, which the grid query joins on, and sets the dates of its period.</param>
		/// <returns></returns>
		public ViewItem GetView(long userID, long viewID, bool refresh = false, bool loadQueryTemplatesAndFilldate = false)
		{
			Log.Debug("Entering GetView parameters are: userID: " + userID + ", viewID: " + viewID + ", refresh: " + refresh + "");
			ViewItem view = null;

			// On the cached path a hit is still checked against the database. refresh turns true
			// when the entry is missing or its TStamp no longer matches ABViews.
			if (!refresh)
			{
				view = EntityBaseCache<ViewItem>.GetItem(GetViewCacheKey(userID, viewID));

				if (view == null)
				{
					refresh = true;
				}
				else
				{
					// IsViewUpdated returns true when the stamps are equal, so its result is
					// negated to mean "needs reload".
					refresh = !IsViewUpdated(viewID, view.TStamp);
				}
			}

			if (refresh) // if not cached item or old item
			{
				EntityBaseCache<ViewItem>.RemoveItem(GetViewCacheKey(userID, viewID));

				// A refresh rebuilds every view of the user, not just this one, and then reads the
				// per-view entry again. If the view is still not found, an empty ViewItem is
				// returned rather than null.
				GetAllViews(userID, true);

				view = EntityBaseCache<ViewItem>.GetItem(GetViewCacheKey(userID, viewID)) ?? new ViewItem();
			}

			if (loadQueryTemplatesAndFilldate && view.Query != null)
			{
				// Copying through a JSON round trip means the changes to StringTypes and the dates
				// below never reach the cached view shared with other callers.
				view = JSONHelper.ToObject<ViewItem>(JSONHelper.ToJSON(view)); // a copy: the cached view stays as read
				if (string.IsNullOrEmpty(view.Query.StringTypes) && view.Query.Types != null && view.Query.Types.Count > 0)
				{
					// StringTypes is filled only when it is empty; for example, Types 3 and 7 give
					// "3,7".
					view.Query.StringTypes = string.Join(",", view.Query.Types);
				}
				view.Query.DateRange?.RecalcDates();
			}

			Log.Debug("Exiting GetView ViewID: " + viewID);
			return view;
		}

		/// <summary>
		/// Returns true when the stored TStamp equals the cached one. If the query fails, it logs
		/// the error and returns false, which makes GetView reload.
		/// </summary>
		private bool IsViewUpdated(long viewID, int tStamp)
		{
			try
			{
				var sql = @"SELECT TStamp FROM ABViews (NOLOCK) WHERE ViewID = @ViewID";
				var DB = GetDB();
				var vstamp = DB.ExecuteScalar<int>(sql, new { ViewID = viewID });

				return tStamp == vstamp;
			}
			catch (Exception e)
			{
					// ignore exeption
					Log.Error("IsViewUpdated failed! viewID: " + viewID, e);
			}

			return false;
		}

		/// <summary>
		/// Only admin principals get a right. Deleting any existing row before inserting leaves
		/// exactly one ABViewRight for the pair, with AccessRight 1.
		/// </summary>
		public void AddViewToAdminUser(long delegateID, long viewID)
		{
			var principalItem = DashboardModal.Modal.GetPrincipal(delegateID);
			var DB = WebModal.Modal.GetDB();
			if (principalItem.IsAdmin)
			{
				DB.DeleteWhere<ABViewRight>("ViewID = @ViewID AND PrincipalID = @PrincipalID", new { @PrincipalID = delegateID, @ViewID = viewID });
				ABViewRight viewRight = new ABViewRight
				{
					ViewID = viewID,
					PrincipalID = delegateID,
					AccessRight = 1//ABRightsTypes.View
				};

				DB.Insert(viewRight);
			}
		}

		public ViewItem SaveView(ViewItem view, long groupID, long stageID)
		{
			Log.Debug("Entering SaveView parameters are: userID: " + view.CreatedBy + ", View Name: " + view.Name + ", GroupID: " + groupID);

			long principalID = view.CreatedBy;

			var currentPrincipal = SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.GetPrincipal();
			var DB = WebModal.Modal.GetDB();

			// View names must be unique across all views except the one being saved. This check is
			// outside the try block, so a clash throws to the caller.
			var viewIDs = DB.Fetch<long>(@"SELECT ViewID FROM ABViews WHERE Name = @0 AND ViewID != @1", view.Name, view.ViewID);
			if (viewIDs.Count > 0)
			{
				throw new LogicException(Strings.SameNameView_Error, ServerErrorCodes.SameNameView_Error);
			}
			if (principalID == -1)
			{
				principalID = currentPrincipal.PrincipalID;
			}
			var delegateItem = DashboardModal.Modal.GetPrincipal(principalID);

			// Non-admins cannot set IgnorePermissions. An existing view keeps the stored value,
			// and a new view gets false.
			if (!delegateItem.IsAdmin)
			{
				if (view.ViewID > 0)
				{
					var preView = GetView(principalID, view.ViewID);
					view.Query.IgnorePermissions = preView.Query.IgnorePermissions;
				}
				else
				{
					view.Query.IgnorePermissions = false;
				}
			}
			bool isNewView = true;

			// With a statistics license but no dashboard license, the employee, grouping, sort and
			// condition parts of the query are emptied before saving.
			if (!IsLicenseDashboard(view.CreatedBy) && IsLicenseStatistics(view.CreatedBy))
			{
				view.Query.Employees.Clear();
				view.Query.Grouping.Clear();
				view.Query.Sort.Clear();
				view.Query.Conditions.Clear();
			}

			if (principalID == -1)
			{
				principalID = currentPrincipal.PrincipalID;
			}

			// For an existing view, column widths come from SetExistingColumnsWidth, and the view
			// is marked as not new so no stage link is added below.
			if (view.ViewID > 0)
			{
				view.Columns = SetExistingColumnsWidth(view.ViewID, principalID, view.Columns);
				isNewView = false;
			}

			var principalItem = GetPrincipal(principalID);
			try
			{
				// If Performing Delegate then allow only Admin or MyDelegates groups
				if (!DashboardModal.Modal.IsDelegate(principalID) || 
					DashboardModal.Modal.IsMyDelegate(principalID) ||
					DashboardModal.Modal.IsMyGroup(groupID, principalID) ||
					principalItem.IsAdmin
					)
				{
					// Saving a public view into a group the principal does not belong to requires
					// the current principal to be an admin. Otherwise it returns the stored view,
					// or the input view if none is found, and skips the favorite and stage rows.
					if (groupID > 0 && view.IsPublic && !DashboardModal.Modal.IsMyGroup(groupID, principalID) && !currentPrincipal.IsAdmin)
					{
						Log.Error("Save view failed due to insufficient permissions for userID: " +
							currentPrincipal.PrincipalID + ", groupID: " + groupID + " on view ID: " + view.ViewID);

						var viewItem = GetView(view.CreatedBy, view.ViewID);

						return viewItem ?? view;
					}

					// Serialize must run before the parameters below, because they send QueryJSON
					// and ColumnsJSON.
					view.Serialize();

					Databases dbConfig = new Databases();
					SqlConnection db = new SqlConnection(dbConfig.SelraNia);

					var parameters = new DynamicParameters();
					parameters.Add("@Name", view.Name, dbType: DbType.String, direction: ParameterDirection.Input);
					parameters.Add("@DelegateID", principalID

						, dbType: DbType.Int64, direction: ParameterDirection.Input);
					parameters.Add("@GroupID", groupID, dbType: DbType.Int64, direction: ParameterDirection.Input);
					parameters.Add("@CreatedOn", view.CreatedOn, dbType: DbType.DateTime, direction: ParameterDirection.Input);
					parameters.Add("@IsPublic", view.IsPublic, dbType: DbType.Boolean, direction: ParameterDirection.Input);
					parameters.Add("@Active", 1, dbType: DbType.Int32, direction: ParameterDirection.Input);
					parameters.Add("@Query", view.QueryJSON, dbType: DbType.String, direction: ParameterDirection.Input);
					parameters.Add("@Columns", view.ColumnsJSON, dbType: DbType.String, direction: ParameterDirection.Input);
					parameters.Add("@ViewID", view.ViewID, dbType: DbType.Int64, direction: ParameterDirection.Input);

					parameters.Add("@IsAdmin", principalItem.IsAdmin, dbType: DbType.Boolean, direction: ParameterDirection.Input);

					parameters.Add("@IsCopyItems", view.IsCopyItems, dbType: DbType.Boolean, direction: ParameterDirection.Input);
					parameters.Add("@CopyItemsType", view.CopyItemsType, dbType: DbType.Int32, direction: ParameterDirection.Input);
					parameters.Add("@StageID", stageID, dbType: DbType.Int64, direction: ParameterDirection.Input);

					parameters.Add("@Lang", view.Lang, dbType: DbType.String, direction: ParameterDirection.Input);

					var result = db.Query<long>("DASHSaveView", param: parameters, commandType: CommandType.StoredProcedure
						).ToList<long>();

					// The procedure's first returned value becomes the view ID. When it returns no
					// rows, -1 is used and view.ViewID is left as it was.
					var newViewID = result.Count > 0 ? result[0] : -1;

					if (newViewID != -1)
					{
						view.ViewID = newViewID;
					}

					// Both cache entries are cleared so that the GetView call at the end reloads
					// the saved data from the database.
					EntityBaseCache<ViewItem>.RemoveItem(GetViewCacheKey(principalID, view.ViewID));
					var viewsCacheKey = GetViewsCacheKey(principalID);
					EntityBaseCache<ViewItem>.RemoveItems(viewsCacheKey);
					SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.SetThreadSession(principalItem.PrincipalID, currentPrincipal.PrincipalID);
					FeatureLogic.Instance.LogFeatureUsage(SelraNia.Common.Logging.FeatureCode.SaveView, view.ViewID.ToString(), fastJSON.JSON.ToJSON(view));

					updateViewColumnsToSubTypes(principalItem, view);

					AddViewToAdminUser(view.CreatedBy, view.ViewID);

					Log.Debug("Exiting SaveView userID: " + view.CreatedBy
						+ ", ViewID: " + view.ViewID
						+ ", Query: " + view.QueryJSON + ",  Columns: " + view.ColumnsJSON);
				}

				// The favorite row is written even when the permission block above is skipped.
				// Deleting first keeps a single ABViewPrincipal row per view and principal.
				var viewPrincipal = new ABViewPrincipal
				{
					ViewID = view.ViewID,
					PrincipalID = principalID,
					IsFavorite = view.IsFavorite
				};
				DB.DeleteWhere<ABViewPrincipal>("ViewID = @ViewID AND PrincipalID = @PrincipalID", new { viewPrincipal.ViewID, viewPrincipal.PrincipalID });

				DB.Insert(viewPrincipal);

				//save match stages
				if (view.ViewID > 0 && isNewView && stageID > 0)
				{
					var viewStage = new ABStageView
					{
						ViewID = view.ViewID,
						StageID = stageID,
						IsDefault = false
					};
					DB.Insert(viewStage);
				}
			}
			catch (Exception e)
			{
				// Exceptions are passed to handleException and not rethrown, so the method
				// continues to the reload below.
				DashboardModal.Modal.handleException(view.CreatedBy, e);
			}

			// Forces a database reload, so the caller gets the view as stored, including a newly
			// assigned ViewID.
			view = GetView(principalID, view.ViewID, true);
			return view;
		}
	}
}
