/*
 * Runs report-related stored procedures, such as creating, renaming, deleting, granting rights,
 * favorites and availability lookups, through pooled SQL commands. Each public method creates its
 * static CommandPool on first call, passing the matching private property that builds a fresh
 * SqlCommand with the procedure's parameter list. It then borrows a command in a using block and
 * hands CommandUtils an object array of values. The values are listed in the same order as the
 * input parameters the property declares after @RETURN_VALUE, so both must change together.
 * Results come back as a return value, an output parameter or rows filled into a dataset table.
 */
using System;
using System.Data.SqlClient;

using SelraNia.Common.Types;
using SelraNia.Common.DataSets;

namespace SelraNia.Server.Data
{
	/// <summary>
	/// Static-only wrapper: every member is static, and the command factories come from
	/// BaseCommands.CustomSqlCommand.
	/// </summary>
	public class ReportCommands : BaseCommands
	{
		/// <summary>
		/// One pool per stored procedure, shared by all callers in the process; each stays null
		/// until its public method first runs.
		/// </summary>
		private static CommandPool poolCreateReport;
		private static CommandPool poolReportExists;
		private static CommandPool poolSetReportRights;
		private static CommandPool poolSetReportDetails;
		private static CommandPool poolDeleteReport;
		private static CommandPool poolAddToFavorites;
		private static CommandPool poolRemoveFromFavorites;
		private static CommandPool poolGetFavorites;
		private static CommandPool poolGetAvailable;
		private static CommandPool poolGetStrongRights;

		#region CreateReport

		public static long CreateReport(long accountID, long userID, CreateReportStruct report)
		{
			if (poolCreateReport == null)
			{
				// The pool receives the property getter's result, one configured SqlCommand, which
				// it uses as its template.
				poolCreateReport = new CommandPool("CreateReport", ReportCommands.CreateReportCommand);
			}

			using (PooledCommand man = poolCreateReport.GetCommand())
			{
				// Layout is cast to int for @reportType, the user arrays go through
				// DataUtil.GetDBArray into the text parameters, and AddToFavorites becomes 1 or 0
				// for the Bit parameter. @reportID is not in the array because it is output-only.
				CommandUtils.ExecuteNonQuery(
					man,
					new object[] { report.Name, accountID, userID, report.OwnerID, (int)report.Layout, DataUtil.GetDBArray(report.RegularUsers), DataUtil.GetDBArray(report.AdminUsers),
						(report.AddToFavorites ? 1 : 0), report.Criterias, report.Fields, report.ResponseColumn, report.StatusColumn });

				// Unboxing to long throws InvalidCastException if the procedure leaves the output
				// as DBNull, so it must always set @reportID.
				return (long)man.Parameters["@reportID"].Value;
			}
		}

		private static SqlCommand CreateReportCommand
		{
			get
			{
                var res = BaseCommands.CustomSqlCommand();
				res.CommandText = "dbo.[ReportCreate]";
				res.CommandType = System.Data.CommandType.StoredProcedure;

				res.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, 0, 0, String.Empty, System.Data.DataRowVersion.Current, null));

				res.Parameters.Add(new SqlParameter("@name", System.Data.SqlDbType.NVarChar, 255));
				res.Parameters.Add(new SqlParameter("@accountID", System.Data.SqlDbType.BigInt, 8));
				res.Parameters.Add(new SqlParameter("@userID", System.Data.SqlDbType.BigInt, 8));
				res.Parameters.Add(new SqlParameter("@ownerID", System.Data.SqlDbType.BigInt, 8));
				res.Parameters.Add(new SqlParameter("@reportType", System.Data.SqlDbType.Int, 4));
				res.Parameters.Add(new SqlParameter("@regularUsers", System.Data.SqlDbType.Text));
				res.Parameters.Add(new SqlParameter("@adminUsers", System.Data.SqlDbType.NText));
				res.Parameters.Add(new SqlParameter("@addToFavorites", System.Data.SqlDbType.Bit, 1));
				res.Parameters.Add(new SqlParameter("@criterias", System.Data.SqlDbType.NText));
				res.Parameters.Add(new SqlParameter("@fields", System.Data.SqlDbType.NText));
				res.Parameters.Add(new SqlParameter("@responseColumn", System.Data.SqlDbType.Bit));
				res.Parameters.Add(new SqlParameter("@statusColumn", System.Data.SqlDbType.Bit));
				// Declared as Output so its Value can be read after execution; the BigInt type
				// matches the long cast in CreateReport.
				res.Parameters.Add(new SqlParameter("@reportID", System.Data.SqlDbType.BigInt, 8, System.Data.ParameterDirection.Output, false, 0, 0, String.Empty, System.Data.DataRowVersion.Current, null));

				return res;
			}
		}

		#endregion

		#region ReportExists

		/// <summary>
		/// Checks whether a report with this name exists for the owner, using only the procedure's
		/// return code, not a result set.
		/// </summary>
		public static bool ReportExists(long ownerID, string name)
		{
			if (poolReportExists == null)
			{
				poolReportExists = new CommandPool("ReportExists", ReportCommands.ReportExistsCommand);
			}

			using (PooledCommand man = poolReportExists.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(man, new object[] {ownerID, name});

				// True only when the return value is exactly 1; 0 or any other code gives false. A
				// null return value makes the int cast throw.
				return ((int)man.Parameters["@RETURN_VALUE"].Value == 1);
			}
		}

		private static SqlCommand ReportExistsCommand
		{
			get
			{
                var res = BaseCommands.CustomSqlCommand();
				res.CommandText = "dbo.[ReportExists]";
				res.CommandType = System.Data.CommandType.StoredProcedure;

				res.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, 0, 0, "", System.Data.DataRowVersion.Current, null));
				res.Parameters.Add(new SqlParameter("@ownerID", System.Data.SqlDbType.BigInt, 8));
				res.Parameters.Add(new SqlParameter("@name", System.Data.SqlDbType.NVarChar, 255));

				return res;
			}
		}

		#endregion

		#region GetStrongRights

		/// <summary>
		/// Returns the rights rows the procedure reports for the given reports and principal,
		/// loaded into the Rights table of a new AccessRightsDataSet.
		/// </summary>
		public static AccessRightsDataSet GetStrongRights(long[] reportIDs, long principalID)
		{
			if (poolGetStrongRights == null)
			{
				poolGetStrongRights = new CommandPool("ReportGetStrongRights", GetStrongRightsCommand);
			}

			using (PooledCommand man = poolGetStrongRights.GetCommand())
			{
				AccessRightsDataSet data = new AccessRightsDataSet();

				// principalID fills the parameter declared as @accountID, since binding here
				// follows position, not name. The report IDs are packed into one text value by
				// DataUtil.GetDBArray.
				CommandUtils.ExecuteQuery(man, data.Rights, new object[] {DataUtil.GetDBArray(reportIDs), principalID});

				return data;
			}
		}

	    /// <summary>
	    /// The input order is the ID list first, then the principal, matching GetStrongRights.
	    /// </summary>
	    private static SqlCommand GetStrongRightsCommand
		{		
			get
			{
                var res = BaseCommands.CustomSqlCommand();
				res.CommandText = "dbo.[ReportGetStrongRights]";
				res.CommandType = System.Data.CommandType.StoredProcedure;

				res.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, 0, 0, "", System.Data.DataRowVersion.Current, null));

				res.Parameters.Add(new SqlParameter("@reportIDs", System.Data.SqlDbType.Text));
				res.Parameters.Add(new SqlParameter("@accountID", System.Data.SqlDbType.BigInt, 8));

				return res;
			}
		}

		#endregion

		#region SetRights

		/// <summary>
		/// Replaces or updates the regular and admin user lists of one report; both arrays go to
		/// the procedure as text.
		/// </summary>
		public static void SetReportRights(long reportID, long[] regularUsers, long[] adminUsers)
		{
			if (poolSetReportRights == null)
			{
				poolSetReportRights = new CommandPool("ReportSetRights", ReportCommands.SetRightsCommand);
			}

			using (PooledCommand man = poolSetReportRights.GetCommand())
			{
				// Unlike CreateReport, both lists are declared as Text here, and the values follow
				// the order reportID, regular, admin.
				CommandUtils.ExecuteNonQuery(man, new object[] {reportID, DataUtil.GetDBArray(regularUsers), DataUtil.GetDBArray(adminUsers)});
			}
		}

	    private static SqlCommand SetRightsCommand
		{		
			get
			{
                var res = BaseCommands.CustomSqlCommand();
				res.CommandText = "dbo.[ReportSetRights]";
				res.CommandType = System.Data.CommandType.StoredProcedure;

				res.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, 0, 0, "", System.Data.DataRowVersion.Current, null));

				res.Parameters.Add(new SqlParameter("@reportID", System.Data.SqlDbType.BigInt, 8));
				res.Parameters.Add(new SqlParameter("@regularUsers", System.Data.SqlDbType.Text));
				res.Parameters.Add(new SqlParameter("@adminUsers", System.Data.SqlDbType.Text));

				return res;
			}
		}

		#endregion

		#region SetDetails

		/// <summary>
		/// Writes all editable fields of an existing report from one ReportDetailsStruct; nothing
		/// is returned.
		/// </summary>
		public static void SetReportDetails(ReportDetailsStruct details)
		{
			if (poolSetReportDetails == null)
			{
				poolSetReportDetails = new CommandPool("ReportSetDetails", ReportCommands.SetDetailsCommand);
			}

			using (PooledCommand man = poolSetReportDetails.GetCommand())
			{
				// Here Layout is passed before OwnerID, following the parameter order in
				// SetDetailsCommand, which differs from the order in CreateReport.
				CommandUtils.ExecuteNonQuery(man, new object[] {details.ReportID, details.Name, (int)details.Layout, details.OwnerID, details.Criterias, details.Fields, details.ResponseColumn, details.StatusColumn});
			}
		}

		private static SqlCommand SetDetailsCommand
		{
			get
			{
                var res = BaseCommands.CustomSqlCommand();
				res.CommandText = "dbo.[ReportSetDetails]";
				res.CommandType = System.Data.CommandType.StoredProcedure;

				res.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, 0, 0, "", System.Data.DataRowVersion.Current, null));

				res.Parameters.Add(new SqlParameter("@reportID", System.Data.SqlDbType.BigInt, 8));
                res.Parameters.Add(new SqlParameter("@name", System.Data.SqlDbType.NVarChar, 255));
				res.Parameters.Add(new SqlParameter("@reportType", System.Data.SqlDbType.Int, 8));
				res.Parameters.Add(new SqlParameter("@ownerID", System.Data.SqlDbType.BigInt, 8));
				res.Parameters.Add(new SqlParameter("@criterias", System.Data.SqlDbType.NText));
				res.Parameters.Add(new SqlParameter("@fields", System.Data.SqlDbType.NText));
				res.Parameters.Add(new SqlParameter("@responseColumn", System.Data.SqlDbType.Bit));
				res.Parameters.Add(new SqlParameter("@statusColumn", System.Data.SqlDbType.Bit));

				return res;
			}
		}
		#endregion

		#region DeleteReport

		/// <summary>
		/// Deletes several reports in one call by sending all their IDs as a single text value.
		/// </summary>
		public static void DeleteReports(long[] reportIDs)
		{
			if (poolDeleteReport == null)
			{
				poolDeleteReport = new CommandPool("ReportDelete", ReportCommands.DeleteReportCommand);
			}

			using (PooledCommand man = poolDeleteReport.GetCommand())
			{
				// With an empty reportIDs array, the procedure still runs with whatever GetDBArray
				// produces for no elements.
				CommandUtils.ExecuteNonQuery(man, new object[] {DataUtil.GetDBArray(reportIDs)});
			}
		}

		private static SqlCommand DeleteReportCommand
		{
			get
			{
                var res = BaseCommands.CustomSqlCommand();
				res.CommandText = "dbo.[ReportDelete]";
				res.CommandType = System.Data.CommandType.StoredProcedure;

				res.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, 0, 0, "", System.Data.DataRowVersion.Current, null));

				res.Parameters.Add(new SqlParameter("@reportIDs", System.Data.SqlDbType.Text));

				return res;
			}
		}

		#endregion

		#region AddRemovedFromFavorites

		/// <summary>
		/// Adds the listed reports to the favorites of the account in one procedure call.
		/// </summary>
		public static void AddToFavorites(long accountID, long[] reportIDs)
		{
			if (poolAddToFavorites == null)
			{
				poolAddToFavorites = new CommandPool("ReportAddToFavorites", ReportCommands.AddToFavoritesCommand);
			}

			using (PooledCommand man = poolAddToFavorites.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(man, new object[] {accountID, DataUtil.GetDBArray(reportIDs)});
			}
		}

		/// <summary>
		/// Mirror of AddToFavorites with the same argument shape, but it runs a separate procedure
		/// through its own pool.
		/// </summary>
		public static void RemoveFromFavorites(long accountID, long[] reportIDs)
		{
			if (poolRemoveFromFavorites == null)
			{
				poolRemoveFromFavorites = new CommandPool("ReportRemoveFromFavorites", ReportCommands.RemoveFromFavoritesCommand);
			}

			using (PooledCommand man = poolRemoveFromFavorites.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(man, new object[] {accountID, DataUtil.GetDBArray(reportIDs)});
			}
		}

		/// <summary>
		/// The favorites add and remove commands have identical parameter lists and differ only in
		/// CommandText.
		/// </summary>
		private static SqlCommand AddToFavoritesCommand
		{
			get
			{
                var res = BaseCommands.CustomSqlCommand();
				res.CommandText = "dbo.[ReportAddToFavorites]";
				res.CommandType = System.Data.CommandType.StoredProcedure;

				res.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, 0, 0, "", System.Data.DataRowVersion.Current, null));

				res.Parameters.Add(new SqlParameter("@accountID", System.Data.SqlDbType.BigInt, 8));
				res.Parameters.Add(new SqlParameter("@reportIDs", System.Data.SqlDbType.Text));

				return res;
			}
		}

		private static SqlCommand RemoveFromFavoritesCommand
		{
			get
			{
                var res = BaseCommands.CustomSqlCommand();
				res.CommandText = "dbo.[ReportRemoveFromFavorites]";
				res.CommandType = System.Data.CommandType.StoredProcedure;

				res.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, 0, 0, "", System.Data.DataRowVersion.Current, null));

				res.Parameters.Add(new SqlParameter("@accountID", System.Data.SqlDbType.BigInt, 8));
				res.Parameters.Add(new SqlParameter("@reportIDs", System.Data.SqlDbType.Text));

				return res;
			}
		}

		#endregion

		#region GetFavorites

		/// <summary>
		/// Loads the account's favorite reports into the List table of a new EntityNameDataSet.
		/// </summary>
		public static EntityNameDataSet GetFavoriteReports(long accountID)
		{
			if (poolGetFavorites == null)
			{
				poolGetFavorites = new CommandPool("ReportGetFavorites", ReportCommands.GetFavoriteReportsCommand);
			}

			using (PooledCommand man = poolGetFavorites.GetCommand())
			{
				EntityNameDataSet data = new EntityNameDataSet();

				// The dataset is created inside the using block but returned after the command
				// goes back to the pool, so the caller receives filled, detached data.
				CommandUtils.ExecuteQuery(man, data.List, new object[] {accountID});

				return data;
			}
		}

		private static SqlCommand GetFavoriteReportsCommand
		{
			get
			{
                var res = BaseCommands.CustomSqlCommand();
				res.CommandText = "dbo.[ReportGetFavorites]";
				res.CommandType = System.Data.CommandType.StoredProcedure;

				res.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, 0, 0, "", System.Data.DataRowVersion.Current, null));

				res.Parameters.Add(new SqlParameter("@accountID", System.Data.SqlDbType.BigInt, 8));

				return res;
			}
		}

		#endregion

		#region GetAvailable

		/// <summary>
		/// Finds the IDs of reports the principal or its groups can use with any of the requested
		/// rights, returned in the IDS table.
		/// </summary>
		public static EntityIDDataSet GetAvailableReports(long principalID, long[] groupIDs, ReportAccessRight[] rights)
		{
			if (poolGetAvailable == null)
			{
				poolGetAvailable = new CommandPool("ReportGetAvailable", ReportCommands.GetAvailableCommand);
			}

			using (PooledCommand man = poolGetAvailable.GetCommand())
			{
				EntityIDDataSet data = new EntityIDDataSet();

				// The rights are folded into one bit mask with OR. For example, rights with values
				// 1 and 4 give a mask of 5, duplicates leave it unchanged, and an empty array
				// gives 0.
				int roleMask = 0;
				for (int i = 0; i < rights.Length; i++)
				{
					// Assumes each ReportAccessRight value is a distinct bit flag. A null rights
					// array throws here before any database call.
					roleMask |= (int)rights[i];
				}

				// principalID goes to @userID, the group IDs are packed as text, and the combined
				// mask goes to @roleMask.
				CommandUtils.ExecuteQuery(man, data.IDS, new object[] {principalID, DataUtil.GetDBArray(groupIDs), roleMask});

				return data;
			}
		}

		private static SqlCommand GetAvailableCommand
		{
			get
			{
                var res = BaseCommands.CustomSqlCommand();
				res.CommandText = "dbo.[ReportGetAvailable]";
				res.CommandType = System.Data.CommandType.StoredProcedure;

				res.Parameters.Add(new SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, 0, 0, "", System.Data.DataRowVersion.Current, null));

				res.Parameters.Add(new SqlParameter("@userID", System.Data.SqlDbType.BigInt, 8));
				res.Parameters.Add(new SqlParameter("@groupIDs", System.Data.SqlDbType.Text));
				res.Parameters.Add(new SqlParameter("@roleMask", System.Data.SqlDbType.Int, 4));

				return res;
			}
		}

		#endregion
	}
}
