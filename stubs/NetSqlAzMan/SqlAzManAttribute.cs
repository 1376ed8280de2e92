// Stand-in for NetSqlAzMan, which is not to be had here: the storage, store, application, items and authorizations that
// SelraNia.Server's AccessController calls, read from and written to the netsqlazman_* tables of the SelraNia database.
using NetSqlAzMan.Interfaces;

namespace NetSqlAzMan
{
	internal class SqlAzManAttribute : IAzManAttribute<IAzManItem>
	{
		public SqlAzManAttribute(IAzManItem owner, string key, string value)
		{
			Owner = owner;
			Key = key;
			Value = value;
		}

		public IAzManItem Owner { get; private set; }

		public string Key { get; private set; }

		public string Value { get; private set; }
	}
}
