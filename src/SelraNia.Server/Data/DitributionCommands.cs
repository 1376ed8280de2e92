/*
 * Queues distribution events and reads reminder records through SQL Server stored procedures. Each
 * public method builds its SqlCommand once, keeps it in a static CommandPool, then on every call
 * borrows a pooled command, fills its parameters and executes it. Event arguments are stored as
 * text. ArgsFormatter serializes them either with BinaryFormatter plus Base64 or with
 * XmlSerializer plus UTF-8. It picks the mode once from server settings, so writer and reader must
 * share that setting. The entry ID returned by GetAndMarkNextDistribution is the key that
 * DeleteHandledDistribution and MarkForRetry take.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml.Serialization;
using SelraNia.Common;
using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Logic;

namespace SelraNia.Server.Data
{
	public class DitributionCommands : BaseCommands
	{
		#region Static vars

		/// <summary>
		/// Each pool is created on the first call of its method and then reused for the life of the
		/// process.
		/// </summary>
		private static CommandPool poolAddDistribution;
		private static CommandPool poolGetDistribution;
		private static CommandPool poolMarkForRetry;
		private static CommandPool poolMarkAsHandled;
		private static CommandPool poolDeleteEntry;

		private static CommandPool poolGetReminders;
		private static CommandPool poolSetReminderSent;

		#endregion

		#region Methods

		public static void AddDistribution(DistributionEventArgs args)
		{
			if (poolAddDistribution == null)
			{
				SqlCommand command = CustomSqlCommand();

				command.CommandText = "dbo.[DistributionEnqueue]";
				command.CommandType = CommandType.StoredProcedure;

				command.Parameters.Add(new SqlParameter("@Data", SqlDbType.NText));

				poolAddDistribution = new CommandPool("DistributionEnqueue", command);
			}

			using (PooledCommand pooled = poolAddDistribution.GetCommand())
			{
				byte[] data;
				using (MemoryStream os = new MemoryStream())
				{
					ArgsFormatter.Serialze(args, os);

					data = os.ToArray();
					os.Close();
				}

				// This conversion must mirror ArgsFormatter.StringToBytes in
				// GetAndMarkNextDistribution, or stored entries cannot be read back.
				pooled.Parameters["@Data"].Value = ArgsFormatter.BytesToString(data);

				CommandUtils.ExecuteNonQuery(pooled);
			}
		}

		/// <summary>
		/// Returns true and fills the outputs from the first row returned. When there is no row, it
		/// returns false with entryID and retriesCount set to 0 and args set to null. Column 0 is
		/// the entry ID, column 1 a byte-sized retry count, and column 2 the serialized args
		/// string.
		/// </summary>
		public static bool GetAndMarkNextDistribution(int serviceID, out int entryID, out int retriesCount,
			out DistributionEventArgs args)
		{
			if (poolGetDistribution == null)
			{
				SqlCommand command = CustomSqlCommand();

				command.CommandText = "dbo.[GetAndMarkNextDistribution]";
				command.CommandType = CommandType.StoredProcedure;

				command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4,
					ParameterDirection.ReturnValue, false, (byte) 0, (byte) 0, "", DataRowVersion.Current, null));

				command.Parameters.Add(new SqlParameter("@serviceID", SqlDbType.Int, 4));

				poolGetDistribution = new CommandPool("GetAndMarkNextDistribution", command);
			}

			using (PooledCommand pooled = poolGetDistribution.GetCommand())
			{
				pooled.Parameters["@serviceID"].Value = serviceID;

				SqlCommand command = pooled.Command;

				// The command runs on the ambient ConnectionContext connection and inside its
				// transaction, unlike the other methods, which go through CommandUtils.
				using (ConnectionContext cntx = ConnectionContext.Current)
				{
					cntx.BindCommand(command);
					command.Transaction = cntx.Transaction;

					SqlDataReader reader = null;
					// The connection is opened only if it was not already open, and the finally
					// block closes it only in that case, so a connection already open in the
					// context stays open.
					bool close = command.Connection.State != ConnectionState.Open;

					try
					{
						if (close)
							command.Connection.Open();

						reader = command.ExecuteReader();
						if (reader.Read())
						{
							entryID = reader.GetInt32(0);
							retriesCount = reader.GetByte(1);

							string str = reader.GetString(2);

							byte[] data = ArgsFormatter.StringToBytes(str);
							using (MemoryStream ms = new MemoryStream(data))
							{
								args = ArgsFormatter.Deserialze<DistributionEventArgs>(ms);
								ms.Close();
							}
						}
						else
						{
							entryID = 0;
							retriesCount = 0;
							args = null;
						}
					}
					catch (Exception ex)
					{
						// Logs a fixed message and rethrows, so callers still see the failure.
						Log.GetLog().Error("GetAndMarkNextDistribution failed!");
						throw ex;
					}
					finally
					{
						if (reader != null)
							reader.Close();

						if (close && command.Connection.State == ConnectionState.Open)
							command.Connection.Close();
					}
				}
			}

			return args != null;
		}

		public static void DeleteHandledDistribution(int entryID)
		{
			if (poolDeleteEntry == null)
			{
				SqlCommand command = CustomSqlCommand();

				command.CommandText = "dbo.[DistributionDequeue]";
				command.CommandType = CommandType.StoredProcedure;

				command.Parameters.Add(new SqlParameter("@EntryID", SqlDbType.BigInt));

				poolDeleteEntry = new CommandPool("DistributionDequeue", command);
			}

			using (PooledCommand pooled = poolDeleteEntry.GetCommand())
			{
				pooled.Parameters["@EntryID"].Value = entryID;

				CommandUtils.ExecuteNonQuery(pooled);
			}
		}

		/// <summary>
		/// Passes only the service ID to the DistributionMarkAsHandled procedure.
		/// </summary>
		public static void UnmarkAsHandled(int serviceID)
		{
			if (poolMarkAsHandled == null)
			{
				SqlCommand command = CustomSqlCommand();

				command.CommandText = "dbo.[DistributionMarkAsHandled]";
				command.CommandType = CommandType.StoredProcedure;

				command.Parameters.Add(new SqlParameter("@ServiceID", SqlDbType.Int));

				poolMarkAsHandled = new CommandPool("DistributionMarkAsHandled", command);
			}

			using (PooledCommand pooled = poolMarkAsHandled.GetCommand())
			{
				pooled.Parameters["@ServiceID"].Value = serviceID;

				CommandUtils.ExecuteNonQuery(pooled);
			}
		}

		/// <summary>
		/// retryTime is passed unchanged, whereas GetReminders converts its times to UTC first.
		/// </summary>
		public static void MarkForRetry(int entryID, DateTime retryTime)
		{
			if (poolMarkForRetry == null)
			{
				SqlCommand command = CustomSqlCommand();

				command.CommandText = "dbo.[DistributionMarkForRetry]";
				command.CommandType = CommandType.StoredProcedure;

				command.Parameters.Add(new SqlParameter("@EntryID", SqlDbType.BigInt));
				command.Parameters.Add(new SqlParameter("@UpdateTime", SqlDbType.DateTime));

				poolMarkForRetry = new CommandPool("DistributionMarkForRetry", command);
			}

			using (PooledCommand pooled = poolMarkForRetry.GetCommand())
			{
				pooled.Parameters["@EntryID"].Value = entryID;
				pooled.Parameters["@UpdateTime"].Value = retryTime;

				CommandUtils.ExecuteNonQuery(pooled);
			}
		}

		/// <summary>
		/// Converts both bounds to UTC, loads the result into a DataTable and builds one
		/// DistributionEventArgs per row. It returns true only when at least one row came back; on
		/// zero rows, args is an empty array.
		/// </summary>
		public static bool GetReminders(DateTime from, DateTime till, out DistributionEventArgs[] args)
		{
			if (poolGetReminders == null)
			{
				SqlCommand command = CustomSqlCommand();

				command.CommandText = "dbo.[DistributionGetReminders]";
				command.CommandType = CommandType.StoredProcedure;

				command.Parameters.Add(new SqlParameter("@FromTime", SqlDbType.DateTime));
				command.Parameters.Add(new SqlParameter("@TillTime", SqlDbType.DateTime));

				poolGetReminders = new CommandPool("DistributionGetReminders", command);
			}

			DataTable dt = new DataTable();

			using (PooledCommand pooled = poolGetReminders.GetCommand())
			{
				pooled.Parameters["@FromTime"].Value = from.ToUniversalTime();
				pooled.Parameters["@TillTime"].Value = till.ToUniversalTime();

				CommandUtils.ExecuteQuery(pooled, dt);
			}

			args = new DistributionEventArgs[dt.Rows.Count];
			for (int i = 0; i < dt.Rows.Count; ++i)
			{
				args[i] = new DistributionEventArgs();
				// The AutoReminder column is optional. If it is true, the entry type is
				// LogSendMessageById. If it is false or the column is missing, the type is
				// LogSendMessage.
				if (dt.Columns.Contains("AutoReminder"))
				{
					if ((bool)dt.Rows[i]["AutoReminder"])
					{
						args[i].EntityType = DistributionEntityTypeEnum.LogSendMessageById;
					}
					else
					{
						args[i].EntityType = DistributionEntityTypeEnum.LogSendMessage;
					}
				}
				else
				{
					args[i].EntityType = DistributionEntityTypeEnum.LogSendMessage;
				}
				
				// The direct unboxing casts need non-null values of exact types: long for DocID,
				// AccountID and UserID, and int for CustomFieldId. A DBNull or another numeric
				// type throws InvalidCastException.
				args[i].EntityID = (long)dt.Rows[i]["DocID"];
				args[i].PrincipalID = (long)dt.Rows[i]["AccountID"];
				// Each reminder row targets exactly one user.
				args[i].PrincipalsToSend = new long[] { (long)dt.Rows[i]["UserID"] };
				args[i].CustomFieldToSend = (int)dt.Rows[i]["CustomFieldId"];
			}

			return args.Length > 0;
		}

		/// <summary>
		/// Each ID array is turned into a text value by DataUtil.GetDBArray, and all rows are
		/// updated in one procedure call with the same sent flag.
		/// </summary>
		public static void SetReminderSent(long[] docIDs, long[] userIDs, long[] accountIDs, bool sent)
		{
			if (poolSetReminderSent == null)
			{
				SqlCommand command = CustomSqlCommand();

				command.CommandText = "dbo.[DistributionSetReminderSent]";
				command.CommandType = CommandType.StoredProcedure;

				command.Parameters.Add(new SqlParameter("@DocIDs", SqlDbType.NText));
				command.Parameters.Add(new SqlParameter("@UserIDs", SqlDbType.NText));
				command.Parameters.Add(new SqlParameter("@AccountIDs", SqlDbType.NText));
				command.Parameters.Add(new SqlParameter("@Sent", SqlDbType.Bit));

				poolSetReminderSent = new CommandPool("DistributionSetReminderSent", command);
			}

			using (PooledCommand pooled = poolSetReminderSent.GetCommand())
			{
				pooled.Parameters["@DocIDs"].Value = DataUtil.GetDBArray(docIDs);
				pooled.Parameters["@UserIDs"].Value = DataUtil.GetDBArray(userIDs);
				pooled.Parameters["@AccountIDs"].Value = DataUtil.GetDBArray(accountIDs);;
				pooled.Parameters["@Sent"].Value = sent;

				CommandUtils.ExecuteNonQuery(pooled);
			}
		}

		#endregion

		/// <summary>
		/// Handles the two-step conversion of objects to storage strings and back. In binary mode
		/// it uses BinaryFormatter and Base64; otherwise it uses XmlSerializer and UTF-8 text.
		/// </summary>
		public class ArgsFormatter
		{
			/// <summary>
			/// Starts as false and is set only by the static constructor.
			/// </summary>
			private static readonly bool useBinarySerialization;

			#region Constructors

			/// <summary>
			/// Any failure while reading the setting is swallowed, leaving XML serialization in
			/// effect.
			/// </summary>
			static ArgsFormatter()
			{
				try
				{
					var cfgDir = "SelraNia.Distribution";
					useBinarySerialization = GlobalSettings.ServerSettings[cfgDir].AsBool("UseBinarySerialization", useBinarySerialization);
				}
				catch
				{

				}
			}

			#endregion

			/// <summary>
			/// In XML mode the serializer is built from T, so T is the type written, not the
			/// runtime type of graph.
			/// </summary>
			public static void Serialze<T>(T graph, Stream stream)
			{
				if (useBinarySerialization)
					new BinaryFormatter().Serialize(stream, graph);
				else
					new XmlSerializer(typeof(T)).Serialize(stream, graph);

				stream.Flush();
			}

			public static T Deserialze<T>(Stream stream)
			{
				// Rewinds before reading, so the stream must support seeking.
				// GetAndMarkNextDistribution passes a MemoryStream.
				stream.Seek(0, SeekOrigin.Begin);
				object graph;
				if (useBinarySerialization)
					graph = new BinaryFormatter().Deserialize(stream);
				else
					graph = new XmlSerializer(typeof(T)).Deserialize(stream);

				// The cast throws InvalidCastException if the stored data describes a different
				// type in binary mode.
				return (T)graph;
			}

			/// <summary>
			/// Reverses BytesToString. Base64 decoding throws FormatException on text that is not
			/// valid Base64.
			/// </summary>
			public static byte[] StringToBytes(string s)
			{
				if (useBinarySerialization)
					return Convert.FromBase64String(s);

				return Encoding.UTF8.GetBytes(s);
			}

			public static string BytesToString(byte[] data)
			{
				if (useBinarySerialization)
					return Convert.ToBase64String(data);

				return Encoding.UTF8.GetString(data);
			}
		}
	}
}
