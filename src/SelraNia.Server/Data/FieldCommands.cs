/*
 * Wraps the field-related stored procedures and ad hoc SQL: creating and updating fields, granting
 * access rights, listing fields by lookup parent or public visibility, reading field-to-lookup
 * relations, and rewriting template field defaults. Each stored-procedure method builds its
 * SqlCommand once into a static CommandPool field and borrows a pooled command on every call. The
 * two multi-step write methods run inside the current ConnectionContext transaction, committing on
 * success and rolling back on SqlException. The raw SQL methods bind to that context and open and
 * close the connection themselves only when it was not already open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;

namespace SelraNia.Server.Data
{
	/// <summary>
	/// A class containing static methods that call stored procedures that encapsulate data retrieval
	/// </summary>
	public class FieldCommands : BaseCommands
	{
		/// <summary>
		/// Each pool field stays null until its method first runs; that method fills it, and later
		/// calls reuse it.
		/// </summary>
		private static CommandPool poolCreateField;
		private static CommandPool poolSetAccessRight;
		private static CommandPool poolSetRightForOwner;
		private static CommandPool poolFieldByLookupParent;
		private static CommandPool poolGetPublicFields;
		private static CommandPool poolUpdateField;

		public static long Createfield(
			long creatorID,
			CreateFieldStruct details,
			SettingsCollection properties)
		{
			if (poolCreateField == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[FieldCreate]";
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4,
					ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
				// These inputs match, in order, the values passed to ExecuteNonQuery below, from
				// creatorID through details.IsInfluencing.
				command.Parameters.Add(new SqlParameter("@creator", SqlDbType.BigInt, 8));
				command.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 50));
				command.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar, 500));
				command.Parameters.Add(new SqlParameter("@ownerID", SqlDbType.BigInt, 8));
				command.Parameters.Add(new SqlParameter("@dataType", SqlDbType.SmallInt, 2));
				command.Parameters.Add(new SqlParameter("@inheritsFrom", SqlDbType.BigInt, 8));
				command.Parameters.Add(new SqlParameter("@isPrivate", SqlDbType.Bit, 1));
				command.Parameters.Add(new SqlParameter("@lookupParentID", SqlDbType.BigInt, 8));
				// Properties travel as an XML string, and the size given is the largest length an
				// nvarchar column allows.
				command.Parameters.Add(new SqlParameter("@properties", SqlDbType.NVarChar, 1073741823));
				command.Parameters.Add(new SqlParameter("@required", SqlDbType.Bit, 1));
				command.Parameters.Add(new SqlParameter("@usage", SqlDbType.Int, 4));
				command.Parameters.Add(new SqlParameter("@isKey", SqlDbType.Bit, 1));
				command.Parameters.Add(new SqlParameter("@isInfluencing", SqlDbType.Bit, 1));
				command.Parameters.Add(new SqlParameter("@NewID", SqlDbType.BigInt, 8,
					ParameterDirection.Output, false, 0, 0, String.Empty, DataRowVersion.Current, null));
				poolCreateField = new CommandPool("FieldCreate", command);
			}

			using (PooledCommand pooledCommand = poolCreateField.GetCommand())
			{
				CommandUtils.ExecuteNonQuery(pooledCommand, creatorID,
					details.Name, details.Description, details.OwnerID,
					details.DataType, details.InheritsFrom, details.IsPrivate, details.LookupParentID,
					properties.ToXml(), details.IsRequired, details.Usage, details.IsKey,
					details.IsInfluencing);
				// The new field's ID is read from the @NewID output parameter after the procedure
				// has run.
				return (long)pooledCommand.Parameters["@NewID"].Value;
			}
		}

		public static void setFieldDetails(long fieldID, FieldDetails details, SettingsCollection properties)
		{
			if (poolUpdateField == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[FieldUpdate]";
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.Add(new SqlParameter("@FieldID", SqlDbType.BigInt));
				command.Parameters.Add(new SqlParameter("@InheritsFrom", SqlDbType.BigInt));
				command.Parameters.Add(new SqlParameter("@IsPrivate", SqlDbType.Bit));
				command.Parameters.Add(new SqlParameter("@Name", SqlDbType.NVarChar, 50));
				command.Parameters.Add(new SqlParameter("@Description", SqlDbType.NVarChar, 500));
				command.Parameters.Add(new SqlParameter("@OwnerID", SqlDbType.BigInt));
				command.Parameters.Add(new SqlParameter("@Properties", SqlDbType.NText));
				command.Parameters.Add(new SqlParameter("@UpdateMask", SqlDbType.Int));
				poolUpdateField = new CommandPool("FieldUpdate", command);
			}

			bool updateOwner = false;
			Hashtable args = new Hashtable();

			if ((details.DetailsMask & NodeDetailsMask.DMASK_INHERITS) != 0)
				args.Add("@InheritsFrom", details.InheritsFrom == 0L ? System.DBNull.Value : (object)details.InheritsFrom);
			if ((details.DetailsMask & NodeDetailsMask.DMASK_PRIVATE) != 0)
				args.Add("@IsPrivate", details.IsPrivate);
			if ((details.DetailsMask & NodeDetailsMask.DMASK_NAME) != 0)
				args.Add("@Name", details.Name != null ? (object)details.Name : System.DBNull.Value);
			if ((details.DetailsMask & NodeDetailsMask.DMASK_DESCRIPTION) != 0)
				args.Add("@Description", details.Description != null ? (object)details.Description : System.DBNull.Value);
			if ((details.DetailsMask & NodeDetailsMask.DMASK_OWNER) != 0)
			{
				args.Add("@OwnerID", details.OwnerID);
				updateOwner = true;
			}
			if ((details.DetailsMask & NodeDetailsMask.DMASK_PROPERTIES) != 0)
				args.Add("@Properties", properties.ToXml());

			// @FieldID and @UpdateMask are added only when at least one part is flagged. With an
			// empty mask no command runs, though the transaction is still opened and committed.
			if (args.Count > 0)
			{
				args.Add("@FieldID", fieldID);
				args.Add("@UpdateMask", details.DetailsMask);
			}

			using (ConnectionContext context = ConnectionContext.Current)
			{
				try
				{
					context.Open();
					context.BeginTransaction();

					if (args.Count > 0)
					{
						using (PooledCommand pooledCommand = poolUpdateField.GetCommand())
						{
							CommandUtils.ExecuteNonQuery(pooledCommand, args);
						}

						// Owner rights are updated in the same transaction as the field row, so a
						// SqlException in either step rolls both back.
						if (updateOwner)
						{
							if (poolSetRightForOwner == null)
							{
								SqlCommand command = CustomSqlCommand();
								command.CommandText = "dbo.[FieldSetRightForOwner]";
								command.CommandType = CommandType.StoredProcedure;
								command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4,
									ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
								command.Parameters.Add(new SqlParameter("@fieldID", SqlDbType.BigInt, 8));
								command.Parameters.Add(new SqlParameter("@ownerID", SqlDbType.BigInt, 8));
								poolSetRightForOwner = new CommandPool("FieldSetRightForOwner", command);
							}
							using (PooledCommand pooledCommand = poolSetRightForOwner.GetCommand())
							{
								CommandUtils.ExecuteNonQuery(pooledCommand, fieldID, details.OwnerID);
							}
						}
					}
					context.Commit();
				}
				catch (SqlException)
				{
					// Only a SqlException triggers the rollback. The exception is rethrown either
					// way, and the finally block still closes the context.
					if (context.InTransaction) context.Rollback();
					throw;
				}
				finally
				{
					context.Close();
				}
			}
		}

		/// <summary>
		/// principalIDs and accessRights are parallel arrays: entry i of each forms one call, so
		/// accessRights needs at least as many entries as principalIDs. All grants commit together,
		/// or roll back together on SqlException.
		/// </summary>
		public static void setFieldAccessRightMulti(long fieldID,
			long[] principalIDs, FieldAccessRightsEnum[] accessRights)
		{
			if (poolSetAccessRight == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[FieldSetAccessRight]";
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4,
					ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
				command.Parameters.Add(new SqlParameter("@fieldID", SqlDbType.BigInt, 8));
				command.Parameters.Add(new SqlParameter("@principalID", SqlDbType.BigInt, 8));
				command.Parameters.Add(new SqlParameter("@accessRight", SqlDbType.Int, 4));
				poolSetAccessRight = new CommandPool("FieldSetAccessRight", command);
			}

			using (ConnectionContext context = ConnectionContext.Current)
			{
				try
				{
					context.Open();
					context.BeginTransaction();

					// One pooled command is reused for every principal in the loop.
					using (PooledCommand pooledCommand = poolSetAccessRight.GetCommand())
					{
						for (int i = 0; i < principalIDs.Length; i++)
							CommandUtils.ExecuteNonQuery(pooledCommand, fieldID, principalIDs[i], accessRights[i]);
					}

					context.Commit();
				}
				catch (SqlException)
				{
					if (context.InTransaction) context.Rollback();
					throw;
				}
				finally
				{
					context.Close();
				}
			}
		}

		public static EntityIDDataSet GetByLookupParent(long lookupParentID)
		{
			if (poolFieldByLookupParent == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[FieldByLookupParent]";
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4,
					ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
				command.Parameters.Add(new SqlParameter("@fieldID", SqlDbType.BigInt, 8));
				poolFieldByLookupParent = new CommandPool("FieldByLookupParent", command);
			}

			using (PooledCommand pooledCommand = poolFieldByLookupParent.GetCommand())
			{
				EntityIDDataSet fields = new EntityIDDataSet();

				// lookupParentID is the only value supplied, and the only input the command
				// declares is @fieldID.
				CommandUtils.ExecuteQuery(pooledCommand, fields.IDS, lookupParentID);
				return fields;
			}
		}
		/// <summary>
		/// Returns a table list of the fiels' lookups, no items
		/// </summary>
		/// <param name="fieldIDs">An array of input field IDs</param>
		/// <returns>A table containing the fields IDs and their lookup IDs and time stamp</returns>
		public static FieldLookupRelation[] GetFieldLookupRelations(long[] fieldIDs)
		{
			// StringBuilder is used to prevent string-garbage.
			StringBuilder sqlCommand = new StringBuilder("Select FieldID, LookupID, LookupTStamp From V_LookupRelations Where FieldID IN (" + fieldIDs[0]);

			// fieldIDs must hold at least one ID, because element 0 starts the IN list; the
			// remaining IDs are appended separated by commas.
			for (int i = 1; i < fieldIDs.Length; i++)
			{
				sqlCommand.Append("," + fieldIDs[i]);
			}

			// Ordering by FieldID keeps all rows for one field next to each other, which the
			// grouping loop below relies on.
			sqlCommand.Append(") Order By 1");

			// The array has one slot per input ID, but slots are filled only for fields that
			// return rows, in FieldID order, so the trailing slots stay null. For input 7,3,9
			// where only 3 and 9 have lookups, the result is [3, 9, null].
			FieldLookupRelation[] fieldLKupArray = new FieldLookupRelation[fieldIDs.Length];
			Int64 lastFieldIndex = 0;
			Int32 recordCounter = -1;

			// Build normal ADO.NET command with normal connection.
			SqlCommand command = CustomSqlCommand(sqlCommand.ToString());

			using (ConnectionContext context = ConnectionContext.Current)
			{
				context.BindCommand(command);
				command.Transaction = context.Transaction;

				SqlDataReader reader = null;
				// The connection is opened here, and later closed, only when it was not already
				// open, so a connection the caller opened is left as it is.
				bool closeConnection = command.Connection.State != ConnectionState.Open;

				try
				{
					if (closeConnection) // may be closed after !AbORT!
					{
						command.Connection.Open();
					}

					reader = command.ExecuteReader();


					while (reader.Read())
					{
						lastFieldIndex = reader.GetInt64(0);

						// A new relation starts whenever the FieldID changes. For example, rows
						// (3,10), (3,11), (9,12) yield relation 3 with lookups 10 and 11, then
						// relation 9 with lookup 12.
						if (recordCounter == -1 || lastFieldIndex != fieldLKupArray[recordCounter].FieldID)
						{
							fieldLKupArray[++recordCounter] = new FieldLookupRelation(lastFieldIndex, new EntityIDDataSet());
						}

						// Column 1 is the lookup ID and column 2 is its time stamp, read as a
						// 32-bit integer.
						fieldLKupArray[recordCounter].LookupIDs.IDS.AddIDSRow(reader.GetInt64(1), reader.GetInt32(2));
					}
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					if (reader != null)
					{
						reader.Close();
					}

					if (closeConnection)
					{
						if (command.Connection.State == ConnectionState.Open)
							command.Connection.Close();
					}
				}
			}
			return fieldLKupArray;
		}

		public static EntityIDDataSet GetPublicFields()
		{
			if (poolGetPublicFields == null)
			{
				SqlCommand command = CustomSqlCommand();
				command.CommandText = "dbo.[GetPublicFields]";
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4,
					ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
				poolGetPublicFields = new CommandPool("GetPublicFields", command);
			}

			using (PooledCommand pooledCommand = poolGetPublicFields.GetCommand())
			{
				EntityIDDataSet fields = new EntityIDDataSet();

				CommandUtils.ExecuteQuery(pooledCommand, fields.IDS);
				return fields;
			}
		}

		/// <summary>
		/// Sets the items defaults (multiple items at one sql command
		/// </summary>
		public static void SetFieldsDefaults(
			long templateID,
			CTemplateDataset.FieldsDefaultsDataTable fdDT)
		{
			// A null or empty table returns at once and leaves the existing defaults untouched.
			if (fdDT == null || fdDT.Rows.Count == 0)
				return;

			// The batch first deletes this template's defaults, except those with FieldID -1,
			// which the loop below also skips. It then re-inserts one row for each remaining live
			// row.
			StringBuilder sqlCommand = new StringBuilder("DELETE ABFieldsDefaults " +
				"WHERE TemplateID = " + templateID + " AND FieldID <> -1");
			sqlCommand.AppendLine("");

			List<SqlParameter> parameters = new List<SqlParameter>();

			foreach (CTemplateDataset.FieldsDefaultsRow row in fdDT.Rows)
			{
				if (row.RowState != DataRowState.Deleted
					&& row.RowState != DataRowState.Detached
					&& row.FieldID != -1)
				{
					Field f = null;

					if (row.CustomFieldID > 0)
					{
						f = FieldCache.GetField(row.CustomFieldID);
						// For multi-line check fields, the text values True and False are
						// rewritten as 1 and 0 in the row itself before it is inserted.
						if (f.DataType == FieldDataTypeEnum.MULTI_SINGLE_LINE_CHECK_TYPE)
						{
							if (row.Value == "True")
								row.Value = "1";
							else if (row.Value == "False")
								row.Value = "0";
						}
					}

					// Each insert runs only if the field is marked influencing on this template.
					// Rows for other fields are removed by the delete and not added back.
					sqlCommand.AppendFormat("IF (SELECT IsInfluencing FROM ABTemplateFields WHERE templateID = {0} and FieldID = {1}) = 1",
						templateID, row.FieldID);
					sqlCommand.AppendLine("");
					sqlCommand.AppendLine("BEGIN");
					sqlCommand.AppendLine("");

					// Each row adds two parameters, so dividing the count by two gives a running
					// index: the first kept row uses @Name0 and @Value0, the second uses @Name1
					// and @Value1.
					int index = parameters.Count / 2;
					sqlCommand.AppendFormat("INSERT INTO ABFieldsDefaults VALUES ({0},{1},{2},{3},@Name{4},@Value{4})",
						templateID, row.FieldID, row.LookupID, row.CustomFieldID, index);
					// Name and value are passed as parameters, with null turned into an empty
					// string, while the numeric IDs are written into the SQL text.
					parameters.Add(new SqlParameter("@Name" + index, row.Name ?? string.Empty));
					parameters.Add(new SqlParameter("@Value" + index, row.Value ?? string.Empty));
					sqlCommand.AppendLine("");
					sqlCommand.AppendLine("END");

				}
			}

			// Build normal ADO.NET command
			SqlCommand command = CustomSqlCommand(sqlCommand.ToString());
			// All rows reach the server as one batch in a single command, with the context's
			// transaction attached to it.
			command.Parameters.AddRange(parameters.ToArray());

			using (ConnectionContext context = ConnectionContext.Current)
			{
				context.BindCommand(command);
				command.Transaction = context.Transaction;

				bool closeConnection = command.Connection.State != ConnectionState.Open;

				try
				{
					if (closeConnection) // may be closed after !AbORT!
					{
						command.Connection.Open();
					}

					// execute command
					command.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					// The log entry records the template ID and the full SQL text before the
					// exception is rethrown.
					Log.GetLog().Error("SQL Command SetFieldsDefaults has failed for templateID: " + templateID + ", command: " + sqlCommand, e);
					throw;
				}
				finally
				{
					// The connection is closed only if this method opened it.
					if (closeConnection)
					{
						if (command.Connection.State == ConnectionState.Open)
							command.Connection.Close();
					}
				}
			}
		}
	}
}
