// Stand-in for NetSqlAzMan, which is not to be had here: the storage, store, application, items and authorizations that
// SelraNia.Server's AccessController calls, read from and written to the netsqlazman_* tables of the SelraNia database.
using System.Collections.Generic;

namespace NetSqlAzMan.Interfaces
{
	public interface IAzManStore
	{
		Dictionary<string, IAzManApplication> Applications { get; }
	}
}
