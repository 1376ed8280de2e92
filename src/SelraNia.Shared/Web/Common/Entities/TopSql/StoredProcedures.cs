/*
 * Turns a procedure name and its arguments into an NPoco Sql object that runs the procedure.
 * Nothing executes here; the caller passes the result to a Database call such as Fetch or Execute.
 * Every public method hands its name and params array to the one private Exec, so the statement
 * shape, the parameter naming and the handling of a null array are the same for all procedures.
 */
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	// Calls of the SelraNia database's stored procedures: each builds the EXEC statement with its arguments as parameters.
	public static class StoredProcedures
	{
		/// <summary>
		/// Calls are written as StoredProcedures.SelraNia.&lt;procedure&gt;(args); the class holds
		/// no state.
		/// </summary>
		public static class SelraNia
		{
			private static Sql Exec(string procedure, object[] args)
			{
				// A params method called with a bare null literal receives a null array, not an
				// array holding null, so this turns that case into a call with no arguments. To
				// pass a single null value, the caller must write new object[] { null }.
				args = args ?? new object[0];
				string[] names = new string[args.Length];
				for (int i = 0; i < args.Length; i++)
				{
					// The placeholders are positional, so the order of args must match the order
					// of the procedure's parameters in SQL Server.
					names[i] = "@" + i;
				}
				// The leading semicolon stops NPoco from prepending its automatic SELECT clause
				// when this Sql is fetched into a mapped type. With no arguments the text ends in
				// "] " and EXEC runs the procedure with none.
				return new Sql(";EXEC [dbo].[" + procedure + "] " + string.Join(", ", names), args);
			}

			/// <summary>
			/// Each wrapper passes its params array through unchanged. The method name must match
			/// the procedure name exactly, since that string goes into the brackets as it is.
			/// </summary>
			public static Sql ABRemovePrincipalRights(params object[] args)
			{
				return Exec("ABRemovePrincipalRights", args);
			}

			public static Sql ABRemoveVacations(params object[] args)
			{
				return Exec("ABRemoveVacations", args);
			}

			public static Sql CopyAttachmentsByReference(params object[] args)
			{
				return Exec("CopyAttachmentsByReference", args);
			}

			public static Sql DASHAddToPollingQueue(params object[] args)
			{
				return Exec("DASHAddToPollingQueue", args);
			}

			public static Sql DASHGetALLPerformingDelegateViews(params object[] args)
			{
				return Exec("DASHGetALLPerformingDelegateViews", args);
			}

			public static Sql DASHGetMyWeek(params object[] args)
			{
				return Exec("DASHGetMyWeek", args);
			}

			public static Sql DASHGetPerformingDelegates(params object[] args)
			{
				return Exec("DASHGetPerformingDelegates", args);
			}

			public static Sql DASHGetSolutionRights(params object[] args)
			{
				return Exec("DASHGetSolutionRights", args);
			}

			public static Sql DASHGetStatisticRights(params object[] args)
			{
				return Exec("DASHGetStatisticRights", args);
			}

			public static Sql DASHGetViewRights(params object[] args)
			{
				return Exec("DASHGetViewRights", args);
			}

			public static Sql DeleteActivitiesByActivityTypes(params object[] args)
			{
				return Exec("DeleteActivitiesByActivityTypes", args);
			}

			public static Sql DeleteActivityByActivityType(params object[] args)
			{
				return Exec("DeleteActivityByActivityType", args);
			}

			public static Sql EditUrlAttachment(params object[] args)
			{
				return Exec("EditUrlAttachment", args);
			}

			public static Sql GetDefaultLookupFields(params object[] args)
			{
				return Exec("GetDefaultLookupFields", args);
			}

			public static Sql GetDelegates(params object[] args)
			{
				return Exec("GetDelegates", args);
			}

			public static Sql GetDocsByKeyField(params object[] args)
			{
				return Exec("GetDocsByKeyField", args);
			}

			public static Sql GetExternalUsers(params object[] args)
			{
				return Exec("GetExternalUsers", args);
			}

			public static Sql GetHierarchy(params object[] args)
			{
				return Exec("GetHierarchy", args);
			}

			public static Sql GetListValues(params object[] args)
			{
				return Exec("GetListValues", args);
			}

			public static Sql GetManagementDelegates(params object[] args)
			{
				return Exec("GetManagementDelegates", args);
			}

			public static Sql GetSubDomainUserEmailsList(params object[] args)
			{
				return Exec("GetSubDomainUserEmailsList", args);
			}

			public static Sql GetUserActivityReportData(params object[] args)
			{
				return Exec("GetUserActivityReportData", args);
			}

			public static Sql GetUserFolders(params object[] args)
			{
				return Exec("GetUserFolders", args);
			}

			public static Sql GetUsersData(params object[] args)
			{
				return Exec("GetUsersData", args);
			}

			public static Sql GetVacations(params object[] args)
			{
				return Exec("GetVacations", args);
			}

			public static Sql GroupCreate(params object[] args)
			{
				return Exec("GroupCreate", args);
			}

			public static Sql GroupDelete(params object[] args)
			{
				return Exec("GroupDelete", args);
			}

			public static Sql GroupUpdate(params object[] args)
			{
				return Exec("GroupUpdate", args);
			}

			public static Sql MoveCloseItemsToArchiveFolder(params object[] args)
			{
				return Exec("MoveCloseItemsToArchiveFolder", args);
			}

			public static Sql MoveToArchiveDB(params object[] args)
			{
				return Exec("MoveToArchiveDB", args);
			}

			public static Sql MoveToMainDB(params object[] args)
			{
				return Exec("MoveToMainDB", args);
			}

			public static Sql SetPrincipalMonitorStatus(params object[] args)
			{
				return Exec("SetPrincipalMonitorStatus", args);
			}

			public static Sql SetSessionToken(params object[] args)
			{
				return Exec("SetSessionToken", args);
			}

			public static Sql TaskComplete(params object[] args)
			{
				return Exec("TaskComplete", args);
			}

			public static Sql UpdateDocsTStamp(params object[] args)
			{
				return Exec("UpdateDocsTStamp", args);
			}

			public static Sql UploadLicense(params object[] args)
			{
				return Exec("UploadLicense", args);
			}

			public static Sql UsageSystemOverall(params object[] args)
			{
				return Exec("UsageSystemOverall", args);
			}

			public static Sql UsageSystemPerUser(params object[] args)
			{
				return Exec("UsageSystemPerUser", args);
			}

			public static Sql WebGetTemplateDefaults(params object[] args)
			{
				return Exec("WebGetTemplateDefaults", args);
			}

			public static Sql AdminSetExportAttachmentsOptions(params object[] args)
			{
				return Exec("AdminSetExportAttachmentsOptions", args);
			}
		}
	}
}
