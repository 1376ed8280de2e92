// Stand-in for NetSqlAzMan, which is not to be had here: the storage, store, application, items and authorizations that
// SelraNia.Server's AccessController calls, read from and written to the netsqlazman_* tables of the SelraNia database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using NetSqlAzMan.Interfaces;

namespace NetSqlAzMan
{
	internal class SqlAzManItem : IAzManItem
	{
		private readonly SqlAzManStorage storage;

		public SqlAzManItem(SqlAzManStorage storage, int itemId, string name, string description, ItemType itemType)
		{
			this.storage = storage;
			ItemId = itemId;
			Name = name;
			Description = description;
			ItemType = itemType;
			MemberOf = new List<SqlAzManItem>();
			Attributes = new Dictionary<string, IAzManAttribute<IAzManItem>>();
		}

		public int ItemId { get; private set; }

		public string Name { get; private set; }

		public string Description { get; private set; }

		public ItemType ItemType { get; private set; }

		// The items (roles, tasks) this item is a member of.
		internal List<SqlAzManItem> MemberOf { get; private set; }

		public Dictionary<string, IAzManAttribute<IAzManItem>> Attributes { get; private set; }

		// The user's authorizations, valid at validFor, on this item and on every item it is a member of (directly or not):
		// a Deny wins, then AllowWithDelegation, then Allow; none gives Neutral. Biz rules and context parameters are not used.
		public AuthorizationType CheckAccess(IAzManDBUser dbUser, DateTime validFor, params KeyValuePair<string, object>[] contextParameters)
		{
			if (dbUser == null || dbUser.CustomSid == null)
			{
				return AuthorizationType.Neutral;
			}
			// Only authorizations whose objectSid is the user's own SID are read here, so an
			// authorization given to a store or application group the user belongs to never
			// counts; NetSqlAzMan also counts the authorizations of those groups.
			List<AuthorizationType> found = ReadAuthorizations(SelfAndAncestors().Select(i => i.ItemId), dbUser.CustomSid)
				.Where(a => (a.ValidFrom == null || a.ValidFrom <= validFor) && (a.ValidTo == null || a.ValidTo >= validFor))
				.Select(a => a.AuthorizationType).ToList();
			if (found.Contains(AuthorizationType.Deny))
			{
				return AuthorizationType.Deny;
			}
			if (found.Contains(AuthorizationType.AllowWithDelegation))
			{
				return AuthorizationType.AllowWithDelegation;
			}
			if (found.Contains(AuthorizationType.Allow))
			{
				return AuthorizationType.Allow;
			}
			return AuthorizationType.Neutral;
		}

		public IAzManAuthorization CreateAuthorization(IAzManSid owner, WhereDefined ownerSidWhereDefined, IAzManSid sid, WhereDefined sidWhereDefined, AuthorizationType authorizationType, DateTime? validFrom, DateTime? validTo)
		{
			if (owner == null)
			{
				throw new ArgumentNullException("owner");
			}
			if (sid == null)
			{
				throw new ArgumentNullException("sid");
			}
			object id = storage.Execute(
				"INSERT INTO dbo.netsqlazman_AuthorizationsTable (ItemId, ownerSid, ownerSidWhereDefined, objectSid, objectSidWhereDefined, AuthorizationType, ValidFrom, ValidTo) " +
				"VALUES (@itemId, @ownerSid, @ownerWhere, @objectSid, @objectWhere, @type, @from, @to); SELECT CAST(SCOPE_IDENTITY() AS INT)",
				c => c.ExecuteScalar(),
				new SqlParameter("@itemId", ItemId),
				new SqlParameter("@ownerSid", SqlDbType.VarBinary) { Value = owner.BinaryValue },
				new SqlParameter("@ownerWhere", (byte)ownerSidWhereDefined),
				new SqlParameter("@objectSid", SqlDbType.VarBinary) { Value = sid.BinaryValue },
				new SqlParameter("@objectWhere", (byte)sidWhereDefined),
				new SqlParameter("@type", (byte)authorizationType),
				new SqlParameter("@from", SqlDbType.DateTime) { Value = (object)validFrom ?? DBNull.Value },
				new SqlParameter("@to", SqlDbType.DateTime) { Value = (object)validTo ?? DBNull.Value });
			return new SqlAzManAuthorization(storage, Convert.ToInt32(id), authorizationType, validFrom, validTo);
		}

		public IAzManAuthorization[] GetAuthorizationsOfMember(IAzManSid member)
		{
			if (member == null)
			{
				return new IAzManAuthorization[0];
			}
			return ReadAuthorizations(new[] { ItemId }, member).Cast<IAzManAuthorization>().ToArray();
		}

		private IEnumerable<SqlAzManItem> SelfAndAncestors()
		{
			HashSet<SqlAzManItem> seen = new HashSet<SqlAzManItem>();
			Stack<SqlAzManItem> toVisit = new Stack<SqlAzManItem>();
			toVisit.Push(this);
			while (toVisit.Count > 0)
			{
				SqlAzManItem item = toVisit.Pop();
				if (seen.Add(item))
				{
					item.MemberOf.ForEach(toVisit.Push);
				}
			}
			return seen;
		}

		private List<SqlAzManAuthorization> ReadAuthorizations(IEnumerable<int> itemIds, IAzManSid member)
		{
			string ids = string.Join(",", itemIds.Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
			DataTable table = storage.Query(
				"SELECT AuthorizationId, ItemId, AuthorizationType, ValidFrom, ValidTo FROM dbo.netsqlazman_AuthorizationsTable " +
				"WHERE objectSid = @sid AND ItemId IN (" + ids + ")",
				new SqlParameter("@sid", SqlDbType.VarBinary) { Value = member.BinaryValue });
			List<SqlAzManAuthorization> result = new List<SqlAzManAuthorization>();
			foreach (DataRow row in table.Rows)
			{
				result.Add(new SqlAzManAuthorization(storage, Convert.ToInt32(row["AuthorizationId"]),
					(AuthorizationType)Convert.ToByte(row["AuthorizationType"]),
					row["ValidFrom"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["ValidFrom"]),
					row["ValidTo"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["ValidTo"])));
			}
			return result;
		}
	}
}
