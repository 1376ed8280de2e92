/*
 * Looks up stored details for an address through the GetExchangeDetails stored procedure and
 * copies its output parameters into an ExchangeDetails object. The command is built once on the
 * first call and kept in a static pool. Each call borrows a pooled command, runs it, and reads its
 * outputs before handing it back.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;

namespace SelraNia.Server.Data
{
	/// <summary>
	/// A class containing static methods that call stored procedures that encapsulate data retrieval
	/// </summary>
	public class ExchangeCommands : BaseCommands
	{
		/// <summary>
		/// GetExchangeDetails
		/// </summary>
		private static CommandPool poolGetExchangeDetails;

		/// <summary>
		/// GetExchangeDetails
		/// </summary>
		public static ExchangeDetails GetExchangeDetails(string address)
		{
			// The command template is created lazily on the first call, and later calls reuse the
			// same pool.
			if (poolGetExchangeDetails == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[GetExchangeDetails]";
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4,
					ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
				// @Address is InputOutput, so the value stored in details.Address is whatever the
				// procedure leaves in it, which need not match the address passed in.
				command.Parameters.Add(new SqlParameter("@Address", SqlDbType.NVarChar, 256,
					ParameterDirection.InputOutput, true, 0, 0, String.Empty, DataRowVersion.Current, null));
				command.Parameters.Add(new SqlParameter("@Alias", SqlDbType.NVarChar, 256,
					ParameterDirection.Output, true, 0, 0, String.Empty, DataRowVersion.Current, null));
				command.Parameters.Add(new SqlParameter("@SecuredProtocol", SqlDbType.Bit, 1,
					ParameterDirection.Output, true, 0, 0, String.Empty, DataRowVersion.Current, null));
				command.Parameters.Add(new SqlParameter("@LegacyMailboxURI", SqlDbType.Bit, 1,
					ParameterDirection.Output, true, 0, 0, String.Empty, DataRowVersion.Current, null));
				command.Parameters.Add(new SqlParameter("@FriendlyName", SqlDbType.VarChar, 512,
					ParameterDirection.Output, true, 0, 0, String.Empty, DataRowVersion.Current, null));
				command.Parameters.Add(new SqlParameter("@FormsBasedAuth", SqlDbType.Bit, 1,
					ParameterDirection.Output, true, 0, 0, String.Empty, DataRowVersion.Current, null));
				// @Exists decides whether any of the other outputs are read at all.
				command.Parameters.Add(new SqlParameter("@Exists", SqlDbType.Bit, 1,
					ParameterDirection.Output, true, 0, 0, String.Empty, DataRowVersion.Current, null));

				poolGetExchangeDetails = new CommandPool("GetExchangeDetails", command);
			}

			// The pooled command is disposed at the end of this block, after every output
			// parameter has been read, and this also holds on the return path.
			using (PooledCommand pooledCommand = poolGetExchangeDetails.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(pooledCommand, address);
				ExchangeDetails details = new ExchangeDetails();
				// The cast expects @Exists to come back as a non-null bit. When it is false, the
				// returned object holds only default values, including Exists.
				if ((bool)pooledCommand.Parameters["@Exists"].Value)
				{

					details.Address = (string)pooledCommand.Parameters["@Address"].Value;
					// Each optional output is copied only when it is not DBNull, so a null result
					// leaves the matching property at its default.
					if (pooledCommand.Parameters["@Alias"].Value != System.DBNull.Value)
						details.Alias = (string)pooledCommand.Parameters["@Alias"].Value;
					if (pooledCommand.Parameters["@SecuredProtocol"].Value != System.DBNull.Value)
						details.SecuredProtocol = (bool)pooledCommand.Parameters["@SecuredProtocol"].Value;
					if (pooledCommand.Parameters["@LegacyMailboxURI"].Value != System.DBNull.Value)
						details.LegacyMailboxURI = (bool)pooledCommand.Parameters["@LegacyMailboxURI"].Value;
					if (pooledCommand.Parameters["@FriendlyName"].Value != System.DBNull.Value)
						details.FriendlyName = (string)pooledCommand.Parameters["@FriendlyName"].Value;
					if (pooledCommand.Parameters["@FormsBasedAuth"].Value != System.DBNull.Value)
						details.FormsBasedAuth = (bool)pooledCommand.Parameters["@FormsBasedAuth"].Value;
					details.Exists = true;
				}
				return details;
			}
		}
	}
}
