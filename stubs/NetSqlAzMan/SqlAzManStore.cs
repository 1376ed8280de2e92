// Stand-in for NetSqlAzMan, which is not to be had here: the storage, store, application, items and authorizations that
// SelraNia.Server's AccessController calls, read from and written to the netsqlazman_* tables of the SelraNia database.
using System.Collections.Generic;
using NetSqlAzMan.Interfaces;

namespace NetSqlAzMan
{
	internal class SqlAzManStore : IAzManStore
	{
		public SqlAzManStore(string name)
		{
			Name = name;
			Applications = new Dictionary<string, IAzManApplication>();
		}

		public string Name { get; private set; }

		public Dictionary<string, IAzManApplication> Applications { get; private set; }
	}
}
