/*
 * Stored-procedure and search helpers for lookup custom fields: deciding whether an account is
 * among a lookup's authorized principals, reading a lookup's field ID, and running a one-off
 * advanced search for an account filtered on a lookup custom field.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Search;
using SelraNia.Server.Logic;

namespace SelraNia.Server.Data
{
	public class CustomFieldCommands : BaseCommands
	{
		/// <summary>
		/// Loads the lookup's principals once and scans them twice: first for a type "1" row whose
		/// ID equals the account, then for a type "2" row whose ID is one of the account's
		/// containing groups. IDs are compared as strings, and the first match returns true.
		/// </summary>
		public static bool IsPrincipleAuthorized(long accountID, long lookupID)
		{

			using(SqlCommand cmd = CustomSqlCommand())
			{			
				cmd.CommandText = "dbo.[LookupGetAuthorizedPrincipals]";
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.Parameters.Add(new SqlParameter("@LookupID", SqlDbType.BigInt, 8));					
				cmd.Parameters["@LookupID"].Value = lookupID;				

				DataTable principles = new DataTable();
				CommandUtils.ExecuteQuery(cmd, principles);

				DataTableReader principlesReader = principles.CreateDataReader();
				while(principlesReader.Read())
				{
					if ((principlesReader["PrincipalType"].ToString() == "1") && (principlesReader["PrincipalID"].ToString() == accountID.ToString()))
					{
						return true;					
					}
				}
				principlesReader.Close();

				Principal me = PrincipalCache.GetPrincipal(accountID);
				long[] myGroups = me.GetContainingGroups(true, false);

				principlesReader = principles.CreateDataReader();
				while(principlesReader.Read())
				{
					if (principlesReader["PrincipalType"].ToString() == "2")
					{
						foreach(long group in myGroups)
						{
							if (group.ToString() == principlesReader["PrincipalID"].ToString())
							{
								return true;					
							}
						}
					}
				}
				principlesReader.Close();
			}
			return false;
		}

		public static CDocDataSet GetLookupTasks(long accountID, long lookupID, long fieldID)
		{
			CSearchDataSet dataSet = new CSearchDataSet();

			// Builds an in-memory search for this account alone, with Browse rights, empty initial
			// criteria XML and the AllActivities folder filter; the lookup criteria are added
			// below.
			CSearchDataSet.PrincipalsRow principalsRow = dataSet.Principals.AddPrincipalsRow(accountID, (long)0, string.Empty, (int)PrincipalType.Account, string.Empty, string.Empty, string.Empty);
			dataSet.Rights.AddRightsRow(principalsRow, (int)Right.Browse);
			dataSet.Search.AddSearchRow(-1, string.Empty, new CSearchCriteriasDataSet().GetXml(), (int)SearchType.Advanced, principalsRow, principalsRow, DateTime.Now, principalsRow, 0, 0, true, true, true);
			dataSet.FolderFilter.AddFolderFilterRow(FolderTypes.AllActivities);
			
			SearchInformation search = new SearchInformation(dataSet);
			search.VerifySimpleSearchExists();
			search.SimpleSearchInfo.SetCustomFieldCriteria(lookupID, fieldID);
			search.Save();
			CSearchDataSet current_search_dataset = search.DataSource;
			// The saved search's criteria XML is replaced with the simple-search criteria, so the
			// search that runs includes the custom field condition.
			current_search_dataset.Search[0].Criterias = search.SimpleSearchInfo.DataSource.GetXml();

			SearchLogic searchLogic = new SearchLogic();
			
			return searchLogic.PerformSearchThick(accountID, current_search_dataset, false);
		}

		public static long GetFieldID(long lookupID)
		{
			long fieldID = 0;

			using(SqlCommand cmd = CustomSqlCommand())
			{			
				cmd.CommandText = "dbo.[LookupGetFieldID]";
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.Parameters.Add(new SqlParameter("@LookupID", SqlDbType.BigInt, 8));					
				cmd.Parameters["@LookupID"].Value = lookupID;				

				DataTable principles = new DataTable();
				CommandUtils.ExecuteQuery(cmd, principles);
				// Reads the first column of the first row. An empty result throws on Rows[0], and
				// a DBNull value makes Convert.ToInt64 throw.
				fieldID = Convert.ToInt64(principles.Rows[0][0]);
			}
			return fieldID;
		}
	}
}
