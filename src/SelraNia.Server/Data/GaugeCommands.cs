/*
 * Loads gauge data into GaugeDetails objects through two stored procedures: one gives the full
 * settings and current pointer value for a gauge and account, the other lists the gauges that can
 * be chosen. Unlike the pooled command classes, each call creates a fresh SqlCommand, fills a
 * DataTable through CommandUtils.ExecuteQuery and disposes the command when done.
 */
using System;
using System.Data.SqlClient;
using System.Collections;
using System.Data;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;


namespace SelraNia.Server.Data
{

	public class GaugeCommands : BaseCommands
	{
		public static GaugeDetails ExecuteGauge(int gaugeID,long accountID)
		{
			GaugeDetails gaugeDetails = new GaugeDetails();
								
			using (SqlCommand command = CustomSqlCommand())
			{
				command.CommandText = "dbo.[GaugeGetResults]";
				command.CommandType = CommandType.StoredProcedure;
				
				command.Parameters.Add(new SqlParameter("@GaugeID", SqlDbType.Int, 4));
				command.Parameters.Add(new SqlParameter("@AccountID", SqlDbType.BigInt, 8));
				command.Parameters["@GaugeID"].Value = gaugeID;
				command.Parameters["@AccountID"].Value = accountID;														
				
				DataTable splitData = new DataTable();
				// Only the first row of the result is read. An empty result makes Rows[0] throw. A
				// DBNull in a numeric or boolean column makes its Convert call throw, while the
				// string columns turn DBNull into an empty string through ToString.
				CommandUtils.ExecuteQuery(command,splitData);
				
				gaugeDetails.RedPrecentage = Convert.ToDouble(splitData.Rows[0]["Red"]);
				gaugeDetails.YellowPrecentage = Convert.ToDouble(splitData.Rows[0]["Yellow"]);
				gaugeDetails.GreenPrecentage = Convert.ToDouble(splitData.Rows[0]["Green"]);
				gaugeDetails.MaxScale = Convert.ToDouble(splitData.Rows[0]["MaxScale"]);
				gaugeDetails.MinScale = Convert.ToDouble(splitData.Rows[0]["MinScale"]);
				gaugeDetails.ShowScale = Convert.ToBoolean(splitData.Rows[0]["ShowScale"]);
				gaugeDetails.PointerValue = Convert.ToDouble(splitData.Rows[0]["PointerValue"]);
				gaugeDetails.GaugeID = Convert.ToInt32(splitData.Rows[0]["GaugeID"]);
				gaugeDetails.Name = splitData.Rows[0]["GaugeName"].ToString();
				gaugeDetails.Height = Convert.ToInt32(splitData.Rows[0]["GaugeHeight"]);
				gaugeDetails.Width = Convert.ToInt32(splitData.Rows[0]["GaugeWidth"]);
				gaugeDetails.GaugeColorSet = splitData.Rows[0]["GaugeColorSet"].ToString();
				gaugeDetails.GaugeShape = splitData.Rows[0]["GaugeShape"].ToString();
				gaugeDetails.GaugeType = splitData.Rows[0]["GaugeType"].ToString();
			}
			return gaugeDetails;
		}

		public static GaugeDetails[] GetAvailableGauges()
		{
			ArrayList list = new ArrayList();
			using (SqlCommand command = CustomSqlCommand())
			{
				command.CommandText = "dbo.[GaugeGetAvailable]";
				command.CommandType = CommandType.StoredProcedure;

				DataTable gauges = new DataTable();
				CommandUtils.ExecuteQuery(command, gauges);
				// A DataTableReader walks the rows that are already in memory, so the database is
				// not touched again while the loop runs.
				DataTableReader reader = gauges.CreateDataReader();

				while (reader.Read())
				{
					// Only GaugeID and Name are set here, and every other field keeps its default.
					// This list is enough to pick a gauge but not to draw one.
					GaugeDetails gauge = new GaugeDetails();	
					gauge.GaugeID  = Convert.ToInt32(reader["GaugeID"]);
					gauge.Name = reader["GaugeName"].ToString();
					list.Add(gauge);
				}
			}
			// The ArrayList is copied into a typed array. No rows gives a zero-length array, not
			// null.
			return (GaugeDetails[])list.ToArray(typeof(GaugeDetails));
		}
	}

}
