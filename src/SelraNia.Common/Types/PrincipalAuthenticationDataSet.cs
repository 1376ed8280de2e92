/*
 * Holds the principals a login check returns, in a typed DataSet of two tables.
 * ABPrincipalAuthentication has one row per principal and twelve columns, from UniqueID to PIN2,
 * and ABDelegates holds UniqueID and LdapID pairs. Both constructors build the tables through
 * InitTables, except when deserializing a binary payload. Rows are created with the New…Row
 * methods and then added through the Add…Row methods. The row properties read their columns
 * through GetValue, and the Is…Null methods let callers test a column for null before they read
 * it.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Types
{
	/// <summary>Principals as the login validators return them (ABPrincipalAuthentication) with their delegates (ABDelegates). In SelraNia.Common.Types, where its callers (ILoginValidator) look for it.</summary>
	[Serializable]
	public partial class PrincipalAuthenticationDataSet : DataSet
	{
		public PrincipalAuthenticationDataSet()
		{
			InitTables();
		}

		protected PrincipalAuthenticationDataSet(SerializationInfo info, StreamingContext context) : base(info, context, false)
		{
			// For a binary payload the constructor returns at once, so InitTables and
			// GetSerializationData run only for the other serialized form.
			if (IsBinarySerialized(info, context))
				return;
			// The typed tables must exist before GetSerializationData reads the serialized rows
			// into them, so this order cannot be swapped.
			InitTables();
			GetSerializationData(info, context);
			TypedDataSetSerialization.RestoreExtendedProperties(this, info);
		}

		private void InitTables()
		{
			DataSetName = "PrincipalAuthenticationDataSet";
			// The table order here is the order of Tables. The properties below find each table by
			// name, not by position.
			Tables.Add(new ABPrincipalAuthenticationDataTable());
			Tables.Add(new ABDelegatesDataTable());
		}

		public ABPrincipalAuthenticationDataTable ABPrincipalAuthentication
		{
			// The lookup uses the name the table passes to its base constructor. If the two names
			// drift apart, Tables returns null, and so does this property.
			get { return (ABPrincipalAuthenticationDataTable)Tables["ABPrincipalAuthentication"]; }
		}

		public ABDelegatesDataTable ABDelegates
		{
			get { return (ABDelegatesDataTable)Tables["ABDelegates"]; }
		}

		[Serializable]
		public class ABPrincipalAuthenticationDataTable : TypedDataTable<ABPrincipalAuthenticationRow>
		{
			protected ABPrincipalAuthenticationDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABPrincipalAuthenticationDataTable() : base("ABPrincipalAuthentication")
			{
				AddColumn("UniqueID", typeof(string));
				AddColumn("LoginName", typeof(string));
				AddColumn("UserName", typeof(string));
				// UserType and PrincipalType are stored as short, so callers compare them as
				// numbers, not as enum values.
				AddColumn("UserType", typeof(short));
				AddColumn("PrincipalType", typeof(short));
				AddColumn("Email", typeof(string));
				AddColumn("OwnerID", typeof(long));
				AddColumn("JobTitle", typeof(string));
				AddColumn("Department", typeof(string));
				AddColumn("ExchangeAddress", typeof(string));
				AddColumn("MailNickname", typeof(string));
				AddColumn("PIN2", typeof(string));
			}

			public DataColumn EmailColumn { get { return Columns["Email"]; } }

			public void AddABPrincipalAuthenticationRow(ABPrincipalAuthenticationRow row)
			{
				Rows.Add(row);
			}

			public ABPrincipalAuthenticationRow NewABPrincipalAuthenticationRow()
			{
				// The row this returns is not yet in the table; it joins the table only when
				// passed to AddABPrincipalAuthenticationRow.
				return (ABPrincipalAuthenticationRow)NewRow();
			}

			public void RemoveABPrincipalAuthenticationRow(ABPrincipalAuthenticationRow row)
			{
				Rows.Remove(row);
			}
		}

		public class ABPrincipalAuthenticationRow : TypedDataRow
		{
			internal ABPrincipalAuthenticationRow(DataRowBuilder builder) : base(builder)
			{
			}

			public string UniqueID { get { return GetValue<string>("UniqueID", null); } set { this["UniqueID"] = value; } }

			public string LoginName { get { return GetValue<string>("LoginName", null); } set { this["LoginName"] = value; } }

			public string UserName { get { return GetValue<string>("UserName", null); } set { this["UserName"] = value; } }
			public bool IsUserNameNull() { return IsNull("UserName"); }

			/// <summary>
			/// This getter passes no default, unlike the string columns. Callers that may meet a
			/// null UserType should check IsUserTypeNull first.
			/// </summary>
			public short UserType { get { return GetValue<short>("UserType"); } set { this["UserType"] = value; } }
			public bool IsUserTypeNull() { return IsNull("UserType"); }

			/// <summary>
			/// PrincipalType has no Is…Null method, unlike UserType.
			/// </summary>
			public short PrincipalType { get { return GetValue<short>("PrincipalType"); } set { this["PrincipalType"] = value; } }

			public string Email { get { return GetValue<string>("Email", null); } set { this["Email"] = value; } }

			public long OwnerID { get { return GetValue<long>("OwnerID"); } set { this["OwnerID"] = value; } }
			public bool IsOwnerIDNull() { return IsNull("OwnerID"); }

			public string JobTitle { get { return GetValue<string>("JobTitle", null); } set { this["JobTitle"] = value; } }
			public bool IsJobTitleNull() { return IsNull("JobTitle"); }

			public string Department { get { return GetValue<string>("Department", null); } set { this["Department"] = value; } }
			public bool IsDepartmentNull() { return IsNull("Department"); }

			public string ExchangeAddress { get { return GetValue<string>("ExchangeAddress", null); } set { this["ExchangeAddress"] = value; } }
			public bool IsExchangeAddressNull() { return IsNull("ExchangeAddress"); }

			public string MailNickname { get { return GetValue<string>("MailNickname", null); } set { this["MailNickname"] = value; } }
			public bool IsMailNicknameNull() { return IsNull("MailNickname"); }

			public string PIN2 { get { return GetValue<string>("PIN2", null); } set { this["PIN2"] = value; } }
			public bool IsPIN2Null() { return IsNull("PIN2"); }
		}

		[Serializable]
		public class ABDelegatesDataTable : TypedDataTable<ABDelegatesRow>
		{
			protected ABDelegatesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
			{
			}

			public ABDelegatesDataTable() : base("ABDelegates")
			{
				AddColumn("UniqueID", typeof(string));
				AddColumn("LdapID", typeof(string));
			}


			/// <summary>
			/// The arguments are passed as uniqueID then ldapID, the same order in which the
			/// constructor adds the columns. If the columns change, this call must change with
			/// them.
			/// </summary>
			public ABDelegatesRow AddABDelegatesRow(string uniqueID, string ldapID)
			{
				return AddTypedRow(uniqueID, ldapID);
			}

			public void AddABDelegatesRow(ABDelegatesRow row)
			{
				Rows.Add(row);
			}

			public ABDelegatesRow NewABDelegatesRow()
			{
				// As with principals, the new row stays detached until it is passed to
				// AddABDelegatesRow.
				return (ABDelegatesRow)NewRow();
			}

			public void RemoveABDelegatesRow(ABDelegatesRow row)
			{
				Rows.Remove(row);
			}
		}

		public class ABDelegatesRow : TypedDataRow
		{
			internal ABDelegatesRow(DataRowBuilder builder) : base(builder)
			{
			}

			public string UniqueID { get { return GetValue<string>("UniqueID", null); } set { this["UniqueID"] = value; } }

			public string LdapID { get { return GetValue<string>("LdapID", null); } set { this["LdapID"] = value; } }
		}
	}
}
