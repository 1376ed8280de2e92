// Stand-in for NetSqlAzMan, which is not to be had here: the storage, store, application, items and authorizations that
// SelraNia.Server's AccessController calls, read from and written to the netsqlazman_* tables of the SelraNia database.
using System.Collections.Generic;
using NetSqlAzMan.Interfaces;

namespace NetSqlAzMan
{
	internal class SqlAzManDBUser : IAzManDBUser
	{
		public SqlAzManDBUser(IAzManSid customSid)
		{
			CustomSid = customSid;
		}

		public IAzManSid CustomSid { get; private set; }
	}
}
