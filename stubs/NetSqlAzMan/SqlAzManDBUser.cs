// Stand-in for NetSqlAzMan, which is not to be had here: the storage, store, application, items and authorizations that
// SelraNia.Server's AccessController calls, read from and written to the netsqlazman_* tables of the SelraNia database.
using System.Collections.Generic;
using NetSqlAzMan.Interfaces;

namespace NetSqlAzMan
{
	internal class SqlAzManDBUser : IAzManDBUser
	{
		public SqlAzManDBUser(IAzManSid customSid, string userName, Dictionary<string, object> customColumns)
		{
			CustomSid = customSid;
			UserName = userName;
			CustomColumns = customColumns;
		}

		public IAzManSid CustomSid { get; private set; }

		public string UserName { get; private set; }

		public Dictionary<string, object> CustomColumns { get; private set; }
	}
}
