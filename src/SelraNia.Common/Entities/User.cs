/*
 * A principal that reads its user-specific values from the first ABUsers row and finds its
 * delegates on demand. RowOf sends a value name to ABUsers when that table has rows and the
 * column, and otherwise falls back to the base lookup. Delegates asks the server for the delegate
 * IDs once per User object, then resolves them through PrincipalCache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>A user principal.</summary>
	public class User : Principal
	{
		public User(PrincipalDataSet data) : base(data)
		{
		}

		public long PrincipalID
		{
			get { return EntityID; }
		}

		/// <summary>UserType, ClientType, JobTitle and Department are in the user's ABUsers record.</summary>
		protected override DataRow RowOf(string name)
		{
			// Only the first ABUsers row is used. An empty table, or a name that is not one of its
			// columns, defers to the base class.
			if (PrincipalData != null && PrincipalData.ABUsers.Rows.Count > 0 && PrincipalData.ABUsers.Columns.Contains(name))
				return PrincipalData.ABUsers.Rows[0];
			return base.RowOf(name);
		}

		public UserTypesEnum UserType { get { return Get("UserType", default(UserTypesEnum)); } set { Set("UserType", value); } }
		public ClientType UserClient { get { return Get("ClientType", default(ClientType)); } set { Set("ClientType", value); } }
		public string JobTitle { get { return Get("JobTitle", (string)null); } set { Set("JobTitle", value); } }
		public string Department { get { return Get("Department", (string)null); } set { Set("Department", value); } }
		public string ExchangeAddress { get { return Get("ExchangeAddress", (string)null); } set { Set("ExchangeAddress", value); } }
		public string MailNickname { get { return Get("MailNickname", (string)null); } set { Set("MailNickname", value); } }
		public bool CanImpersonate { get { return Get("CanImpersonate", false); } set { Set("CanImpersonate", value); } }
		/// <summary>
		/// A missing HasWebAccess value counts as true, while CanImpersonate counts as false.
		/// </summary>
		public bool HasWebAccess { get { return Get("HasWebAccess", true); } set { Set("HasWebAccess", value); } }

		private long[] delegateIDs;

		/// <summary>The principals this user delegates to, read once per user entity read from the cache (dbo.PrincipalGetDelegates).</summary>
		public List<Principal> Delegates
		{
			// The ID array is stored on first read and reused afterwards, but every read still
			// fetches the principals from PrincipalCache. A new User object asks the server again.
			get { return PrincipalCache.GetPrincipals(delegateIDs ?? (delegateIDs = Entity.GetEntityIDs(SelraNia.Server.Data.PrincipalCommands.GetDelegates(EntityID)))); }
		}
	}
}
