// Stand-in for NetSqlAzMan, which is not to be had here: the storage, store, application, items and authorizations that
// SelraNia.Server's AccessController calls, read from and written to the netsqlazman_* tables of the SelraNia database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using NetSqlAzMan.Interfaces;

namespace NetSqlAzMan
{
	// Stores, applications, items, their hierarchy and attributes are read once, at the first use of Stores;
	// authorizations are read when an access is checked and written at once (inside the open transaction, if any).
	public class SqlAzManStorage : IAzManStorage
	{
		private readonly string connectionString;
		private Dictionary<string, IAzManStore> stores;
		private SqlConnection transactionConnection;
		private SqlTransaction transaction;

		public SqlAzManStorage(string connectionString)
		{
			this.connectionString = connectionString;
		}

		public Dictionary<string, IAzManStore> Stores
		{
			get
			{
				if (stores == null)
				{
					stores = LoadStores();
				}
				return stores;
			}
		}

		public void BeginTransaction()
		{
			if (transaction != null)
			{
				throw new InvalidOperationException("A transaction is already open.");
			}
			transactionConnection = new SqlConnection(connectionString);
			transactionConnection.Open();
			transaction = transactionConnection.BeginTransaction();
		}

		public void CommitTransaction()
		{
			if (transaction == null)
			{
				throw new InvalidOperationException("No transaction is open.");
			}
			try
			{
				transaction.Commit();
			}
			finally
			{
				CloseTransaction();
			}
		}

		public void RollBackTransaction()
		{
			if (transaction == null)
			{
				throw new InvalidOperationException("No transaction is open.");
			}
			try
			{
				transaction.Rollback();
			}
			finally
			{
				CloseTransaction();
			}
		}

		private void CloseTransaction()
		{
			transaction.Dispose();
			transactionConnection.Dispose();
			transaction = null;
			transactionConnection = null;
		}

		// Runs a command on the open transaction, or on a connection of its own.
		internal T Execute<T>(string sql, Func<SqlCommand, T> run, params SqlParameter[] parameters)
		{
			if (transaction != null)
			{
				using (SqlCommand command = new SqlCommand(sql, transactionConnection, transaction))
				{
					command.Parameters.AddRange(parameters);
					return run(command);
				}
			}
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				connection.Open();
				using (SqlCommand command = new SqlCommand(sql, connection))
				{
					command.Parameters.AddRange(parameters);
					return run(command);
				}
			}
		}

		internal DataTable Query(string sql, params SqlParameter[] parameters)
		{
			return Execute(sql, command =>
			{
				DataTable table = new DataTable();
				using (SqlDataAdapter adapter = new SqlDataAdapter(command))
				{
					adapter.Fill(table);
				}
				return table;
			}, parameters);
		}

		private Dictionary<string, IAzManStore> LoadStores()
		{
			Dictionary<string, IAzManStore> result = new Dictionary<string, IAzManStore>();
			Dictionary<int, SqlAzManApplication> applications = new Dictionary<int, SqlAzManApplication>();
			Dictionary<int, SqlAzManItem> items = new Dictionary<int, SqlAzManItem>();

			Dictionary<int, SqlAzManStore> storesById = new Dictionary<int, SqlAzManStore>();
			foreach (DataRow row in Query("SELECT StoreId, Name FROM dbo.netsqlazman_StoresTable").Rows)
			{
				SqlAzManStore store = new SqlAzManStore(Convert.ToString(row["Name"]));
				storesById[Convert.ToInt32(row["StoreId"])] = store;
				result[store.Name] = store;
			}
			foreach (DataRow row in Query("SELECT ApplicationId, StoreId, Name FROM dbo.netsqlazman_ApplicationsTable").Rows)
			{
				SqlAzManStore store;
				if (storesById.TryGetValue(Convert.ToInt32(row["StoreId"]), out store))
				{
					SqlAzManApplication application = new SqlAzManApplication(this, Convert.ToString(row["Name"]));
					applications[Convert.ToInt32(row["ApplicationId"])] = application;
					store.Applications[application.Name] = application;
				}
			}
			foreach (DataRow row in Query("SELECT ItemId, ApplicationId, Name, Description, ItemType FROM dbo.netsqlazman_ItemsTable").Rows)
			{
				SqlAzManApplication application;
				if (applications.TryGetValue(Convert.ToInt32(row["ApplicationId"]), out application))
				{
					SqlAzManItem item = new SqlAzManItem(this, Convert.ToInt32(row["ItemId"]), Convert.ToString(row["Name"]),
						row["Description"] == DBNull.Value ? null : Convert.ToString(row["Description"]), (ItemType)Convert.ToByte(row["ItemType"]));
					items[item.ItemId] = item;
					application.AddItem(item);
				}
			}
			foreach (DataRow row in Query("SELECT ItemId, MemberOfItemId FROM dbo.netsqlazman_ItemsHierarchyTable").Rows)
			{
				SqlAzManItem item, parent;
				if (items.TryGetValue(Convert.ToInt32(row["ItemId"]), out item) && items.TryGetValue(Convert.ToInt32(row["MemberOfItemId"]), out parent))
				{
					item.MemberOf.Add(parent);
				}
			}
			foreach (DataRow row in Query("SELECT ItemId, AttributeKey, AttributeValue FROM dbo.netsqlazman_ItemAttributesTable").Rows)
			{
				SqlAzManItem item;
				if (items.TryGetValue(Convert.ToInt32(row["ItemId"]), out item))
				{
					string key = Convert.ToString(row["AttributeKey"]);
					item.Attributes[key] = new SqlAzManAttribute(row["AttributeValue"] == DBNull.Value ? null : Convert.ToString(row["AttributeValue"]));
				}
			}
			return result;
		}
	}
}
