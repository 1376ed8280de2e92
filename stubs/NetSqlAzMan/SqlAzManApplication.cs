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
	internal class SqlAzManApplication : IAzManApplication
	{
		private readonly SqlAzManStorage storage;
		private readonly Dictionary<string, SqlAzManItem> items = new Dictionary<string, SqlAzManItem>();

		public SqlAzManApplication(SqlAzManStorage storage, string name)
		{
			this.storage = storage;
			Name = name;
		}

		public string Name { get; private set; }

		internal void AddItem(SqlAzManItem item)
		{
			items[item.Name] = item;
		}

		public IAzManItem GetItem(string itemName)
		{
			SqlAzManItem item;
			return itemName != null && items.TryGetValue(itemName, out item) ? item : null;
		}

		public IAzManItem[] GetItems(ItemType itemType)
		{
			return items.Values.Where(i => i.ItemType == itemType).OrderBy(i => i.ItemId).Cast<IAzManItem>().ToArray();
		}

		// The database users are those of the netsqlazman_DatabaseUsers view (DBUserSid, DBUserName).
		public IAzManDBUser GetDBUser(IAzManSid customSid)
		{
			if (customSid == null || customSid.BinaryValue == null)
			{
				return null;
			}
			DataTable table = storage.Query("SELECT DBUserSid, DBUserName FROM dbo.netsqlazman_DatabaseUsers WHERE DBUserSid = @sid",
				new SqlParameter("@sid", SqlDbType.VarBinary) { Value = customSid.BinaryValue });
			if (table.Rows.Count == 0)
			{
				return null;
			}
			return new SqlAzManDBUser(new SqlAzManSid((byte[])table.Rows[0]["DBUserSid"]));
		}
	}
}
