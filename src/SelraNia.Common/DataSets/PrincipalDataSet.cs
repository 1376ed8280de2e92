/*
 * Holds one principal's cached data in four typed tables: the principal record, a user record, the
 * principal's e-mail addresses and the IDs of its folders. InitTables adds all four for a new
 * instance and for an XML payload, before GetSerializationData reads the rows and
 * RestoreExtendedProperties runs. A binary payload is rebuilt by the base constructor and returns
 * early. The four properties look up their table by name on each call, so they work after either
 * path. ABPrincipals is the only table given a key; the other three carry PrincipalID as a plain
 * column.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace SelraNia.Common.DataSets
{
	/// <summary>Cache data set of one principal (user or group): the ABPrincipals record, a user's ABUsers record, its e-mail addresses (ABEmails) and folders; every table keyed by PrincipalID for the entity reader.
	/// A group's members and a user's delegates are keyed otherwise: the entities read them through GroupCommands and PrincipalCommands.</summary>
	[Serializable]
	public partial class PrincipalDataSet : DataSet
	{
		public PrincipalDataSet()
		{
			InitTables();
		}

		protected PrincipalDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			if (IsBinarySerialized(info, context))
				return;
			// Must precede GetSerializationData, so the XML rows are read into the typed tables.
			// If it ran again on a binary payload, it would add a second table named ABPrincipals
			// and fail.
			InitTables();
			GetSerializationData(info, context);
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			DataSetName = "PrincipalDataSet";
			Tables.Add(new ABPrincipalsDataTable());
			Tables.Add(new ABUsersDataTable());
			Tables.Add(new ABEmailsDataTable());
			// This ABFolders table only pairs a principal with a folder ID. It is a different type
			// from FolderDataSet.ABFoldersDataTable, which holds the folder itself, so rows cannot
			// move between them.
			Tables.Add(new ABFoldersDataTable());
		}

		public ABPrincipalsDataTable ABPrincipals
		{
			get { return (ABPrincipalsDataTable)Tables["ABPrincipals"]; }
		}

		public ABUsersDataTable ABUsers
		{
			get { return (ABUsersDataTable)Tables["ABUsers"]; }
		}

		public ABEmailsDataTable ABEmails
		{
			get { return (ABEmailsDataTable)Tables["ABEmails"]; }
		}

		public ABFoldersDataTable ABFolders
		{
			get { return (ABFoldersDataTable)Tables["ABFolders"]; }
		}

		[Serializable]
		public class ABPrincipalsDataTable : TypedDataTable<ABPrincipalsRow>
		{
			protected ABPrincipalsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABPrincipalsDataTable() : base("ABPrincipals")
			{
				AddColumn("PrincipalID", typeof(long));
				AddColumn("TStamp", typeof(int));
				AddColumn("PrincipalType", typeof(int));
				AddColumn("PrincipalName", typeof(string));
				AddColumn("PrimaryEmail", typeof(string));
				AddColumn("Owner", typeof(long));
				AddColumn("InheritsFrom", typeof(long));
				AddColumn("CreatedOn", typeof(DateTime));
				AddColumn("CreatedBy", typeof(long));
				AddColumn("LdapID", typeof(string));
				AddColumn("Interface", typeof(string));
				AddColumn("DateFormat", typeof(string));
				AddColumn("Signature", typeof(string));
				AddColumn("Properties", typeof(string));
				AddColumn("ExchangeAddress", typeof(string));
				AddColumn("MailNickname", typeof(string));
				AddColumn("Authentication", typeof(int));
				AddColumn("CanImpersonate", typeof(bool));
				AddColumn("HasWebAccess", typeof(bool));
				// PrincipalID is the key that FindByPrincipalID passes its value to.
				SetKey("PrincipalID");
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn TStampColumn { get { return Columns["TStamp"]; } }
			public DataColumn PrincipalNameColumn { get { return Columns["PrincipalName"]; } }

			public void AddABPrincipalsRow(ABPrincipalsRow row)
			{
				Rows.Add(row);
			}

			public ABPrincipalsRow NewABPrincipalsRow()
			{
				// Returns a detached row; it must be filled and given to AddABPrincipalsRow before
				// FindByPrincipalID can return it.
				return (ABPrincipalsRow)NewRow();
			}

			public void RemoveABPrincipalsRow(ABPrincipalsRow row)
			{
				// Removes the row outright instead of marking it Deleted, so no pending deletion
				// is left in the data set.
				Rows.Remove(row);
			}

			public ABPrincipalsRow FindByPrincipalID(long principalID)
			{
				return FindByKey(principalID);
			}
		}

		public class ABPrincipalsRow : TypedDataRow
		{
			internal ABPrincipalsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			public int TStamp { get { return GetValue<int>("TStamp"); } set { this["TStamp"] = value; } }

			public int PrincipalType { get { return GetValue<int>("PrincipalType"); } set { this["PrincipalType"] = value; } }

			public string PrincipalName { get { return GetValue<string>("PrincipalName", null); } set { this["PrincipalName"] = value; } }
			/// <summary>
			/// Only PrincipalName, ExchangeAddress and MailNickname have null checks here. The
			/// value-type columns such as Owner and CreatedOn have neither a check nor a fallback
			/// in their getters.
			/// </summary>
			public bool IsPrincipalNameNull() { return IsNull("PrincipalName"); }

			public string PrimaryEmail { get { return GetValue<string>("PrimaryEmail", null); } set { this["PrimaryEmail"] = value; } }

			public long Owner { get { return GetValue<long>("Owner"); } set { this["Owner"] = value; } }

			public long InheritsFrom { get { return GetValue<long>("InheritsFrom"); } set { this["InheritsFrom"] = value; } }

			public DateTime CreatedOn { get { return GetValue<DateTime>("CreatedOn"); } set { this["CreatedOn"] = value; } }

			public long CreatedBy { get { return GetValue<long>("CreatedBy"); } set { this["CreatedBy"] = value; } }

			public string LdapID { get { return GetValue<string>("LdapID", null); } set { this["LdapID"] = value; } }

			public string Interface { get { return GetValue<string>("Interface", null); } set { this["Interface"] = value; } }

			public string DateFormat { get { return GetValue<string>("DateFormat", null); } set { this["DateFormat"] = value; } }

			public string Signature { get { return GetValue<string>("Signature", null); } set { this["Signature"] = value; } }

			public string Properties { get { return GetValue<string>("Properties", null); } set { this["Properties"] = value; } }

			public string ExchangeAddress { get { return GetValue<string>("ExchangeAddress", null); } set { this["ExchangeAddress"] = value; } }
			public bool IsExchangeAddressNull() { return IsNull("ExchangeAddress"); }

			public string MailNickname { get { return GetValue<string>("MailNickname", null); } set { this["MailNickname"] = value; } }
			public bool IsMailNicknameNull() { return IsNull("MailNickname"); }

			public int Authentication { get { return GetValue<int>("Authentication"); } set { this["Authentication"] = value; } }

			public bool CanImpersonate { get { return GetValue<bool>("CanImpersonate"); } set { this["CanImpersonate"] = value; } }

			public bool HasWebAccess { get { return GetValue<bool>("HasWebAccess"); } set { this["HasWebAccess"] = value; } }
		}

		[Serializable]
		public class ABUsersDataTable : TypedDataTable<ABUsersRow>
		{
			protected ABUsersDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			/// <summary>
			/// This table has no add, new, find or remove helpers, and its rows have no typed
			/// accessors. Its five columns are therefore set and read by name through the DataTable
			/// and DataRow members.
			/// </summary>
			public ABUsersDataTable() : base("ABUsers")
			{
				AddColumn("PrincipalID", typeof(long));
				AddColumn("UserType", typeof(int));
				AddColumn("ClientType", typeof(int));
				AddColumn("JobTitle", typeof(string));
				// No key is set; PrincipalID here is an ordinary column.
				AddColumn("Department", typeof(string));
			}
		}

		public class ABUsersRow : TypedDataRow
		{
			internal ABUsersRow(DataRowBuilder builder) : base(builder)
			{
			}
		}

		[Serializable]
		public class ABEmailsDataTable : TypedDataTable<ABEmailsRow>
		{
			protected ABEmailsDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABEmailsDataTable() : base("ABEmails")
			{
				AddColumn("PrincipalID", typeof(long));
				// No key is set, and the table has no Find method; rows for one principal are
				// picked out by the PrincipalID column.
				AddColumn("Email", typeof(string));
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }
			public DataColumn EmailColumn { get { return Columns["Email"]; } }

			public void AddABEmailsRow(ABEmailsRow row)
			{
				// Takes a row from NewABEmailsRow; Rows.Add fails if the row already belongs to a
				// table.
				Rows.Add(row);
			}

			public ABEmailsRow NewABEmailsRow()
			{
				return (ABEmailsRow)NewRow();
			}

			public void RemoveABEmailsRow(ABEmailsRow row)
			{
				Rows.Remove(row);
			}
		}

		public class ABEmailsRow : TypedDataRow
		{
			internal ABEmailsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			public string Email { get { return GetValue<string>("Email", null); } set { this["Email"] = value; } }
		}

		[Serializable]
		public class ABFoldersDataTable : TypedDataTable<ABFoldersRow>
		{
			protected ABFoldersDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABFoldersDataTable() : base("ABFolders")
			{
				AddColumn("PrincipalID", typeof(long));
				// Each row pairs a PrincipalID with a FolderID. No key is set, and FolderID alone
				// has a null check in the row class.
				AddColumn("FolderID", typeof(long));
			}

			public DataColumn PrincipalIDColumn { get { return Columns["PrincipalID"]; } }

			public void AddABFoldersRow(ABFoldersRow row)
			{
				Rows.Add(row);
			}

			public ABFoldersRow NewABFoldersRow()
			{
				return (ABFoldersRow)NewRow();
			}

			public void RemoveABFoldersRow(ABFoldersRow row)
			{
				// Removes the row outright, so it does not remain as a pending deletion.
				Rows.Remove(row);
			}
		}

		public class ABFoldersRow : TypedDataRow
		{
			internal ABFoldersRow(DataRowBuilder builder) : base(builder)
			{
			}

			public long PrincipalID { get { return GetValue<long>("PrincipalID"); } set { this["PrincipalID"] = value; } }

			public long FolderID { get { return GetValue<long>("FolderID"); } set { this["FolderID"] = value; } }
			/// <summary>
			/// FolderID may be null; test IsFolderIDNull before reading the long getter, which
			/// takes no fallback.
			/// </summary>
			public bool IsFolderIDNull() { return IsNull("FolderID"); }
		}
	}
}
