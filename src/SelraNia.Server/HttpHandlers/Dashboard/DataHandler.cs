/*
 * Routes each dashboard HTTP request to a handler object chosen by the request's "Key" value,
 * looking it up in a static, case-insensitive registry that the static constructor fills once.
 * ProcessRequest prepares the thread: it validates the token, enforces the request limit and sets
 * the culture from the current principal. Run then gates the call on login, license and optional
 * user-status checks before dispatching. Every failure is caught and written back as a JSON error
 * object, and repeated SQL timeouts can trigger an IIS restart. The registry and the timeout
 * counter are static, so all requests and threads share them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.SessionState;

using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using SelraNia.Server.HttpHandlers.Dashboard.Handlers.Templates;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Helpers;
using NetSqlAzMan.Interfaces;

namespace SelraNia.Server.HttpHandlers.Dashboard
{
	/// <summary>
	/// Implementing IRequiresSessionState gives the dispatched handlers read/write access to the
	/// ASP.NET session. The class itself keeps no per-instance state, so a single instance can
	/// serve concurrent requests.
	/// </summary>
	public class DataHandler : IHttpHandler, IRequiresSessionState
	{
		/// <summary>
		/// Assigned inside FillHandlersDic, so it is set before any request runs. The field name
		/// hides the Log type, which is why the assignment uses the fully qualified name.
		/// </summary>
		static Log.InnerLog Log;
		/// <summary>
		/// Counts SQL command timeouts since the last request that completed without an exception.
		/// Any request reaching the end of its try block resets it to zero, while other SQL errors
		/// leave it unchanged.
		/// </summary>
		private static long Timeouts = 0;
		/// <summary>
		/// Maps operation keys to handler instances. The comparer ignores case, so "login" and
		/// "Login" resolve to the same handler. Each handler instance is shared by every request
		/// for that key.
		/// </summary>
		private static Dictionary<string, HandlerBase> HandlersDic = new Dictionary<string, HandlerBase>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Keys an anonymous principal may still run; Run rejects other keys for such a principal.
		/// </summary>
		private static HashSet<string> NoLoginSet = new HashSet<string>() { "AdminLogin", "MobileLogin", "Login", "Logout", "GetAllData", "SSOLogin", "Reset" };
		/// <summary>
		/// Keys that still run while LicenseLogic reports the license as invalid, so a license can
		/// be read or uploaded to recover.
		/// </summary>
		private static HashSet<string> NoLicenseCheckSet = new HashSet<string>() { "GetLicense", "UploadLicense", "Reset" };
		/// <summary>
		/// Keys exempt from ValidatePrincipalStatus when user-activity monitoring is on. These are
		/// mostly polling and read calls.
		/// </summary>
		private static HashSet<string> NoStatusMonitorValidateCheck = new HashSet<string>() { "GetTemplates", "GetAllPendingDocPublishes", "GetMonitorStatus", "GetAllData", "GetItem", "GetAttachmentPages", "RemoveUserLocks", "GetOldAllData", "SetMonitorStatus", "Reset", "GetUsersIDName", "GetTemplateIDNames", "GetDocIDsByView", "GetMultiDashboardOneTileDocIDs", "GetItemsByDocID", "GetMultiDashboardOneTileData", "GetStatisticsViewsToCompare" };

		/// <summary>
		/// When true, Add may overwrite registered handlers, and Run skips both the
		/// anonymous-principal rejection and the status-monitor validation.
		/// </summary>
		public static bool IsAdminConsole { get; set; }
		
		/// <summary>
		/// Runs before the first use of any static member, including Add. The built-in handlers are
		/// therefore registered before any external registration.
		/// </summary>
		static DataHandler()
		{
			APIManager.AssemblyName = "SelraNia.Server";
			FillHandlersDic();
		}
		/// <summary>
		/// Registers a handler under a key. Outside the admin console the first registration wins:
		/// a name that already exists, including a built-in one, is silently ignored. Inside the
		/// admin console the new handler replaces the old one.
		/// </summary>
		public static void Add(string name, HandlerBase handler)
		{
			if (IsAdminConsole || !HandlersDic.ContainsKey(name))
				HandlersDic[name] = handler;
		}

		/// <summary>
		/// Applies the per-key gates in a fixed order and then calls the registered handler. An
		/// early return writes a JSON body and skips the handler entirely.
		/// </summary>
		private void Run(HttpContext context, string key)
		{
			// An empty key writes nothing and returns normally, so the client gets an empty
			// response.
			if (!string.IsNullOrEmpty(key))
			{
				// An unknown key throws. ProcessRequest's general catch turns that into the
				// generic error JSON.
				if (HandlersDic.ContainsKey(key))
				{
					// The request counts as an external form whenever an IsExternalForm parameter
					// is present, whatever its value.
					var isExternalForm = HttpContextUtils.GetParameterFromContextParams<string>("IsExternalForm", null) != null;
					var principal = PrincipalInfo.GetPrincipal(false);
					var isAnonymous = PrincipalInfo.IsAnonymous();
					// For an anonymous principal with this ID, the principal itself is serialized
					// as the response instead of the operation's result. This is skipped for keys
					// in NoLoginSet, in the admin console, and for external-form requests.
					if (isAnonymous && principal.PrincipalID == -10 && !NoLoginSet.Contains(key) && IsAdminConsole == false && isExternalForm == false)
					{
						string jsonAnon = JSONHelper.ToJSONReadOnly(principal, true);
						context.Write(jsonAnon);
						return;
					}
					// An invalid license blocks every key outside NoLicenseCheckSet. The client
					// receives an OperationResult carrying the message rather than an Error
					// object.
					if (!LicenseLogic.IsValid && !NoLicenseCheckSet.Contains(key))
					{
						var operationResult = new OperationResult<string>("License not valid");
						string jsonAnon = JSONHelper.ToJSONReadOnly(operationResult, true);
						context.Write(jsonAnon);
						return;
					}
					// Runs for every request that gets past the license check, before any handler
					// executes.
					LicenseLogic.NotifyExpiringLicense();
					// Only when the MonitorUserActivity server setting is on, and never in the
					// admin console, is the current principal's status revalidated before each
					// non-exempt call.
					if (SettingsModal.Modal.GetServerSettings("MonitorUserActivity", false) && !NoStatusMonitorValidateCheck.Contains(key) && IsAdminConsole == false)
					{
						//Check if user is still valid
						DashboardModal.Modal.ValidatePrincipalStatus();
					}

					// The browser type is upper-cased and matched against both spellings.
					// "INTERNETEXPLORER" does not contain "IE", so each test is needed. A match
					// changes only the response header encoding.
					if (context.Request.Browser.Type.ToUpper().Contains("IE") || context.Request.Browser.Type.ToUpper().Contains("INTERNETEXPLORER"))
					{
						context.Response.HeaderEncoding = Encoding.GetEncoding("windows-1255");
					}
					// A thread session is created only for positive principal IDs. Anonymous or
					// non-positive principals get no session set here.
					if (principal != null && principal.PrincipalID > 0)
					{
						CommonSessionInfo.SetThreadSession(new CommonSessionInfo(principal.PrincipalID));
					}

					HandlersDic[key].HandleRequest(context);
				}
				else
					throw new Exception("The operation '" + key + "' is not a valid operation");
			}
		}

		/// <summary>
		/// Also initializes the shared Log field. Handlers are registered with Dictionary.Add, so a
		/// duplicate key in this list would throw during static construction and make the type
		/// unusable.
		/// </summary>
		private static void FillHandlersDic()
		{
			Log = SelraNia.Common.Logging.Log.ServerLog;
			// The registry is filled only while empty. Because this runs from the static
			// constructor, it fills exactly once per application domain.
			if (HandlersDic.Count == 0)
			{
				HandlersDic.Add("Login", new LoginHandler());
                HandlersDic.Add("Logout", new LogoutHandler());
                HandlersDic.Add("SSOLogin", new SSOLoginHandler());

                HandlersDic.Add("GetUsersString", new GetUsersStringHandler());
                HandlersDic.Add("GetUserName", new GetUserNameHandler());
                HandlersDic.Add("GetUserEmail", new GetUserEmailHandler());
                HandlersDic.Add("GetUsersByIDs", new GetUsersByIDsHandler());
                HandlersDic.Add("GetUserNotificationOptions", new GetUserNotificationOptionsHandler());
                HandlersDic.Add("GetUsersIDName", new GetUsersIDNameHandler());

                HandlersDic.Add("SetUsersJob", new SetUsersJobHandler());
				HandlersDic.Add("SaveHomePage", new SaveHomePageHandler());
				HandlersDic.Add("GetMyWeeks", new GetMyWeeksHandler());
				HandlersDic.Add("GetABManagersTable", new GetABManagersTableHandler());
				HandlersDic.Add("GetABManagersTables", new GetABManagersTablesHandler());
				HandlersDic.Add("GetAllABManagersTables", new GetAllABManagersTablesHandler());
				HandlersDic.Add("GetItem", new GetItemHandler());
				HandlersDic.Add("GetABManagersTree", new GetABManagersTreeHandler());
				HandlersDic.Add("GetItems", new GetItemsHandler());
				HandlersDic.Add("GetItemDelegate", new GetItemDelegateHandler());
				HandlersDic.Add("GetAllData", new GetAllDataHandler());
				HandlersDic.Add("GetSingleUserData", new GetSingleUserDataHandler());
				HandlersDic.Add("GetAggregateABTableItems", new GetAggregateABTableItemsHandler());
				HandlersDic.Add("SaveItem", new SaveItemHandler());
				HandlersDic.Add("PublishPolling", new PublishPollingHandler());
				HandlersDic.Add("ProcessManagerOf", new ProcessManagerOfHandler());
				HandlersDic.Add("DisableDocPublish", new DisableDocPublishHandler());
				HandlersDic.Add("GetAllPendingDocPublishes", new GetAllPendingDocPublishesHandler());
				HandlersDic.Add("GetTrackedRecords", new GetTrackedRecordsHandler());
				HandlersDic.Add("GetMultiDashboardData", new GetMultiDashboardDataHandler());
				HandlersDic.Add("GetMultiDashboardOneTileData", new GetMultiDashboardOneTileDataHandler());
				HandlersDic.Add("GetMultiDashboardOneTileDocIDs", new GetMultiDashboardOneTileDocIDsHandler());
				HandlersDic.Add("GetItemsByDocID", new GetItemsByDocIDHandler());
				HandlersDic.Add("GetDocIDsByView", new GetDocIDsByViewHandler());
				HandlersDic.Add("UpdateComments", new UpdateCommentsHandler());
				HandlersDic.Add("RefreshLinkField", new RefreshLinkFieldHandler());
                HandlersDic.Add("SaveFieldsDefaults", new SaveFieldsDefaultsHandler());
                HandlersDic.Add("GetPrintPreview", new GetPrintPreviewHandler());
                HandlersDic.Add("GetDocHierarchy", new GetDocHierarchyHandler());
                HandlersDic.Add("GetOldAllData", new GetOldAllDataHandler());
                HandlersDic.Add("RemoveSubItem", new RemoveSubItemHandler());
                HandlersDic.Add("ItemsActions", new ItemsActionsHandler());
                HandlersDic.Add("ForwardItem", new ForwardItemHandler());
                HandlersDic.Add("SetItemsRead", new SetItemsReadHandler());
				HandlersDic.Add("SaveReminders", new SaveRemindersHandler());
				HandlersDic.Add("SetPriority", new SetPriorityHandler());
				HandlersDic.Add("GetUsers", new GetUsersHandler());
				HandlersDic.Add("GetUsersData", new GetUsersHandlerForList());
				HandlersDic.Add("GetUsersByNames", new GetUsersByNamesHandler());
				HandlersDic.Add("DownloadAttachments", new DownloadAttachmentsHandler());
				HandlersDic.Add("GetAttachment", new GetAttachmentHandler());
				HandlersDic.Add("GetAttachments", new GetAttachmentsHandler());
				HandlersDic.Add("AddAttachment", new AddAttachmentHandler());
				HandlersDic.Add("AddExportTemplate", new AddExportTemplateHandler());
				HandlersDic.Add("GetExportTemplates", new GetExportTemplatesHandler());
				HandlersDic.Add("ExistExportTemplate", new ExistExportTemplateHandler());
				HandlersDic.Add("DeleteExportTemplate", new DeleteExportTemplateHandler());
				HandlersDic.Add("AddAttachmentCode", new AddAttachmentCodeHandler());
				HandlersDic.Add("ReplaceAttachment", new ReplaceAttachmentHandler());
				HandlersDic.Add("DeleteAttachment", new DeleteAttachmentHandler());
				HandlersDic.Add("EditUrl", new EditUrlHandler());
				HandlersDic.Add("GetDefaultTemplateAttachments", new GetDefaultTemplateAttachmentsHandler());
				HandlersDic.Add("GetAttachmentImages", new GetAttachmentImagesHandler());
				HandlersDic.Add("DownloadBase64Attachment", new DownloadBase64AttachmentHandler());
				HandlersDic.Add("SendAttachmentEmail", new SendAttachmentEmailHandler());
				HandlersDic.Add("GetAttachmentHtml", new GetAttachmentHtmlHandler());
				HandlersDic.Add("DuplicateAttachments", new DuplicateAttachmentslHandler());
				HandlersDic.Add("LockAttachment", new LockAttachmentHandler());
                HandlersDic.Add("UnlockAttachment", new UnlockAttachmentHandler());
                HandlersDic.Add("EditField", new EditFieldHendler());
				HandlersDic.Add("CalculateFieldValue", new CalculateFieldValueHandler());
				HandlersDic.Add("SaveAttachmentPermissions", new SaveAttachmentPermissionsHandler());
				HandlersDic.Add("CalculateItemFromClient", new CalculateItemFromClientHandler());
				HandlersDic.Add("GetAllViews", new GetAllViewsHandler());
				HandlersDic.Add("SaveView", new SaveViewHandler());
				HandlersDic.Add("DeleteView", new DeleteViewHandler());
				HandlersDic.Add("GetViewRights", new GetViewRightsHandler());
				HandlersDic.Add("SaveViewRights", new SaveViewRightsHandler());
				HandlersDic.Add("GetViewItemsCount", new GetViewItemsCountHandler());
				HandlersDic.Add("SaveViewWidth", new SaveViewWidthHandler());
				HandlersDic.Add("GetTemplate", new GetTemplateHandler());
				HandlersDic.Add("SaveTemplate", new SaveTemplateHandler());
				HandlersDic.Add("SaveFieldLookupValues", new SaveFieldLookupValuesHandler());
				HandlersDic.Add("AddAttachmentToTemplate", new AddAttachmentToTemplateHandler());
				HandlersDic.Add("DeleteTemplateAttachment", new DeleteTemplateAttachmentHandler());
				HandlersDic.Add("TemplateActions", new TemplateActionsHandler());
				HandlersDic.Add("GetInfluencingTables", new GetInfluencingTablesHandler());
				HandlersDic.Add("GetInfluencingTableValues", new GetInfluencingTableValuesHandler());
				HandlersDic.Add("GetInfluencingValuesByStr", new GetInfluencingValuesByStrHandler());
				HandlersDic.Add("UpdateInfluencingMappingToItem", new UpdateInfluencingMappingToItemHandler());
				HandlersDic.Add("GetFieldsExitPointData", new GetFieldsExitPointDataHandler());
				HandlersDic.Add("SaveList", new SaveListHandler());
				HandlersDic.Add("SetActiveList", new SetActiveListHandler());
				HandlersDic.Add("ImportListFromView", new ImportListFromViewHandler());
				HandlersDic.Add("ImportValuesFromExcel", new ImportValuesFromExcelHandler());
				HandlersDic.Add("GetField", new GetFieldHandler());
				HandlersDic.Add("GetTemplates", new GetTemplatesHandler());
				HandlersDic.Add("GetReports", new GetReportsHandler());
				HandlersDic.Add("GetAllSolutions", new GetAllSolutionsHandler());
				HandlersDic.Add("SaveSolutionRights", new SaveSolutionRightsHandler());
				HandlersDic.Add("GetSolutionRights", new GetSolutionRightsHandler());
				HandlersDic.Add("SaveSettings", new SaveSettingsHandler());
				HandlersDic.Add("SaveDelegateSettings", new SaveDelegateSettingsHandler());
				HandlersDic.Add("SaveVirtualUserSettings", new SaveVirtualUserSettingsHandler());
				HandlersDic.Add("GetGroups", new GetGroupsHandler());
				HandlersDic.Add("SaveGroup", new SaveGroupHandler());
				HandlersDic.Add("DisableGroup", new DisableGroupHandler());
				HandlersDic.Add("AddOrRemoveTeamMember", new AddOrRemoveTeamMemberHandler());
				HandlersDic.Add("GetGroupMembersByMail", new GetGroupMembersByMailHandler());
				HandlersDic.Add("SaveCookie", new SaveCookie());
				HandlersDic.Add("Export", new ExportHandler());
				HandlersDic.Add("ExportCrossViewReport", new ExportCrossViewReportHandler());
				HandlersDic.Add("Reset", new ResetHandler());
				HandlersDic.Add("SendLog", new SendLogHandler());
				HandlersDic.Add("GetItemsBySubType", new GetItemsBySubTypeHandler());
				HandlersDic.Add("SaveDispatcherButtons", new SaveDispatcherButtonsHandler());
				HandlersDic.Add("SaveItemsQueues", new SaveItemsQueuesHandler());
				HandlersDic.Add("SaveDispatcherSettings", new SaveDispatcherSettingsHandler());
				HandlersDic.Add("RemoveUserLocks", new RemoveUserLocksHandler());
				HandlersDic.Add("AdminRemoveLock", new AdminRemoveLockHandler());
				HandlersDic.Add("GetUserDispatcherSettings", new GetUserDispatcherSettingsHandler());
				HandlersDic.Add("GetAttachmentPages", new GetAttachmentPagesHandler());
				HandlersDic.Add("LogDispatcherAction", new LogDispatcherActionHandler());
				HandlersDic.Add("GetMonitorStatus", new GetMonitorStatusHandler());
				HandlersDic.Add("SetMonitorStatus", new SetMonitorStatusHandler());
				HandlersDic.Add("GetMonitoredPrincipals", new GetMonitoredPrincipalsHandler());
				HandlersDic.Add("GetMonitoredUsersStatusData", new GetMonitoredUsersStatusDataHandler());
				HandlersDic.Add("GetUserActivityReportData", new GetUserActivityReportDataHandler());
				HandlersDic.Add("ExportMonitoredUsersStatus", new ExportMonitoredUsersStatusHandler());
				HandlersDic.Add("ExportUserActivityReportData", new ExportUserActivityReportDataHandler());
				HandlersDic.Add("SaveStatistic", new SaveStatisticHandler());
				HandlersDic.Add("DeleteStatistic", new DeleteStatisticHandler());
				HandlersDic.Add("GetStatisticsViewsToCompare", new GetStatisticsViewsToCompareHandler());
				HandlersDic.Add("GetStatistics", new GetStatisticsHandler());
				HandlersDic.Add("GetStatisticRights", new GetStatisticRightsHandler());
				HandlersDic.Add("SaveStatisticRights", new SaveStatisticRightsHandler());
				HandlersDic.Add("GetDocsByKeyField", new GetDocsByKeyFieldHandler());
				HandlersDic.Add("SaveDashboardLabels", new SaveDashboardLabelsHandler());
				HandlersDic.Add("GetScheduledReports", new GetScheduledReportsHandler());
				HandlersDic.Add("SaveScheduledReport", new SaveScheduledReportHandler());
				HandlersDic.Add("ExportReport", new ExportReportHandler());
				HandlersDic.Add("GetExcelView", new GetExcelViewHandler());
				HandlersDic.Add("SendView", new SendViewHandler());
				HandlersDic.Add("GetScheduledReportSignature", new GetScheduledReportSignatureHandler());
				HandlersDic.Add("GetHtmlFromWord", new GetHtmlFromWordHandler());
				HandlersDic.Add("GetExistingDocIDs", new GetExistingDocIDsHandler());
				HandlersDic.Add("GetExistingItemsData", new GetExistingItemsDataHandler());
				HandlersDic.Add("AddItemsToParent", new AddItemsToParentHandler());
				HandlersDic.Add("GetUserLabels", new GetUserLabelsHandler());
				HandlersDic.Add("MoveItemToFolder", new MoveItemToFolderHandler());
				HandlersDic.Add("DeleteFolder", new DeleteFolderHandler());
				HandlersDic.Add("CreateFolder", new CreateFolderHandler());
				HandlersDic.Add("JavascriptLog", new JavascriptLogHandler());
				HandlersDic.Add("SendClientLogToSystem", new SendClientLogToSystemHandler());
				HandlersDic.Add("GetTemplateName", new GetTemplateNameHandler());
				HandlersDic.Add("GetTemplateIDNames", new GetTemplateIDNamesHandler());
				HandlersDic.Add("AddSubItemsToView", new AddSubItemsToViewHandler());
				HandlersDic.Add("GetNewItemFromEmail", new GetNewItemFromEmailHandler());
				// The key string and the handler class name do not always match; for example,
				// "GetUsersData" maps to GetUsersHandlerForList. Look up the entry here, not the
				// class name, when tracing a key.
				HandlersDic.Add("Custom", new CustomHandler());
				HandlersDic.Add("GetSolutionByID", new GetSolutionByIDHandler());
				HandlersDic.Add("GetSolutions", new GetSolutionsHandler());
				HandlersDic.Add("SetActiveSolution", new SetActiveSolutionHandler());
				HandlersDic.Add("GetAllActiveTemplates", new GetAllActiveTemplatesHandler());
				HandlersDic.Add("GetAllActiveViewsAndStatistics", new GetAllActiveViewsAndStatisticsHandler());
				HandlersDic.Add("SaveSolution", new SaveSolutionHandler());
				HandlersDic.Add("PrintPreviewExport", new PrintPreviewExportHandler());
				HandlersDic.Add("ExportExternalReport", new ExportExternalReportHandler());
				HandlersDic.Add("MoveComments", new MoveCommentsHandler());
				HandlersDic.Add("GetADDataValues", new GetADDataValuesHandler());
				HandlersDic.Add("UpdateFieldInView", new UpdateFieldInViewHandler());
			}
		}

		/// <summary>
		/// Entry point for each request. Setup and dispatch run inside one try block, so a failure
		/// in token validation, the request limit or culture setup reaches the same catch blocks
		/// with the key still empty.
		/// </summary>
		public void ProcessRequest(HttpContext context)
		{
			string key = "";
			try
			{
				//RQ-1018: Set the HttpContextData to the current thread.
				HttpContextUtils.SetHttpContextDataToCurrentThread();

				// Token validation and the request-limit check run before the key is read. A
				// rejection surfaces as an exception handled below.
				WebModal.Modal.ValidateToken(context);
				//# RQ-3130
				WebModal.Modal.CheckRequestsLimit(context);

				GlobalSettings.IsServer = true;

				// The culture comes from the principal's Lang value and is applied to both UI and
				// formatting culture. This happens before any handler runs, so their resources and
				// number and date formats follow the principal.
				var principal = PrincipalInfo.GetPrincipal(false);
				Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(principal.Lang);
				Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture;

				// The operation key is read from the context with an empty default. A missing key
				// makes Run do nothing.
				key = context.GetValue<string>("Key", "");

				Run(context, key);
				// Reached only if Run finished without an exception, which clears the shared
				// consecutive-timeout count.
				Timeouts = 0;
			}
			catch (System.Data.SqlClient.SqlException ex)
			{
				// The client gets only the generic message with an empty FullException. The SQL
				// details go to the log.
				var operationResult = new Error() { FullException = "", ErrorMsg = Strings.GeneralError };
				try
				{
					// Logging sits in its own try so that a failure while reading the last SQL
					// cannot stop the error response from being written.
					Log.Error("DataHandler has failed running " + key + " handler!", ex);
					var db = WebModal.Modal.GetDB();
					// Logs the last statement, arguments and command only when LastSQL holds
					// non-whitespace text.
					if (!string.IsNullOrEmpty(db.LastSQL) && db.LastSQL.Trim().Length > 0)
					{
						Log.Error("LastSQL: " + db.LastSQL + "\r\nLastArgs" + db.LastArgs + "\r\nLastCommand" + db.LastCommand);
					}
				}
				catch (Exception)
				{
					Log.Error("Failed printing last sql!!!");
				}
				try
				{
					// SqlClient reports a command timeout with error number -2. Only timeouts
					// increase the shared counter.
					if (ex.Number == -2)
						Timeouts++;
					// Fires on the 22nd timeout without a successful request in between. For
					// example, with 21 timeouts already counted, one more makes 22, which exceeds
					// 21.
					if (Timeouts > 21)
					{
						// A DispatcherTypeID that does not parse leaves dispatcherType at 0, so
						// the reset is skipped. The counter is then left high, and every later
						// timeout repeats this check.
						long.TryParse(DashboardModal.Modal.DispatcherTypeID(), out long dispatcherType);
						if (dispatcherType > 0)
						{
							// The counter is cleared before the restart is launched, so the next
							// 22 timeouts are needed to trigger it again.
							Timeouts = 0;
							Log.Error("Calling IISRESET");
							Process.Start(@"C:\Windows\System32\iisreset.exe");
						}
					}
				}
				catch (Exception exc)
				{
					Log.Error("Failed doing IISRESET!!!", exc);
				}
				// The error JSON is written whether or not the logging or the restart attempt
				// succeeded.
				var json = JSONHelper.ToJSON(operationResult);
				context.Write(json);
			}
			catch (LogicException ex)
			{
				// Logic exceptions are returned with IsLogic set and both the message and the full
				// exception text, unlike the other catch blocks, which send only the generic
				// message.
				var operationResult = new Error() { IsLogic = true, FullException = ex.ToString(), ErrorMsg = ex.Message };
				Log.Error(ex);
				var json = JSONHelper.ToJSON(operationResult);

				context.Write(json);
			}
			catch (HttpException ex)
			{
				// Every HttpException is logged and answered with the generic message.
				var operationResult = new Error() { FullException = "", ErrorMsg = Strings.GeneralError };
				Log.Error(ex);
				// For an oversized post, the response adds the web event code as a third value so
				// the client can tell this case apart from other failures.
				if (ex.WebEventCode == System.Web.Management.WebEventCodes.RuntimeErrorPostTooLarge)
				{
					var Result = new OperationResult<string, string, int>(operationResult.FullException, operationResult.ErrorMsg, System.Web.Management.WebEventCodes.RuntimeErrorPostTooLarge);
					var json = JSONHelper.ToJSON(Result);
					context.Write(json);
				}
				else
				{
					var json = JSONHelper.ToJSON(operationResult);
					context.Write(json);
				}
			}
			catch (Exception ex)
			{
				// The external-form check is repeated here because the exception may have been
				// thrown before Run computed it.
				bool isExternalForm = HttpContextUtils.GetParameterFromContextParams<string>("IsExternalForm", null) != null;
				if (isExternalForm)
				{
					// For external forms, failures in SaveItem and ItemsActions are logged with
					// the original exception and then replaced by a LogicException with a
					// form-specific message and error code. The client therefore sees that message
					// with IsLogic set.
					if (key == "SaveItem")
					{
						Log.Error("Is external form catched exception with message: " + ex.Message, ex);
						ex = new LogicException(Strings.ExternalFormErrorMsg_Save, ServerErrorCodes.ActivatingExternalFormError);
						var errorResult = new Error() { IsLogic = true, FullException = ex.ToString(), ErrorMsg = ex.Message }; 
						Log.Error(ex);
						var jsonError = JSONHelper.ToJSON(errorResult);

						context.Write(jsonError);
						return;
					}
					else if (key == "ItemsActions")
					{
						Log.Error("Is external form catched exception with message: " + ex.Message, ex);
						ex = new LogicException(Strings.DeleteExternalDraftItemError, ServerErrorCodes.ActivatingExternalFormError);
						var errorResult = new Error() { IsLogic = true, FullException = ex.ToString(), ErrorMsg = ex.Message };
						Log.Error(ex);
						var jsonError = JSONHelper.ToJSON(errorResult);

						context.Write(jsonError);
						return;
					}
				}
				// Any other exception, including an unknown key, yields the generic message with
				// an empty FullException. The details appear only in the log.
				var operationResult = new Error() { FullException = "", ErrorMsg = Strings.GeneralError };
				Log.Error(ex);
				var json = JSONHelper.ToJSON(operationResult);

				context.Write(json);
			}
		}


		/// <summary>
		/// Returning true lets ASP.NET reuse one instance for many requests. This relies on the
		/// class keeping its state only in static members.
		/// </summary>
		public bool IsReusable
		{
			get
			{
				return true;
			}
		}

	}
}
