// Stand-in for NetSqlAzMan, which is not to be had here: the storage, store, application, items and authorizations that
// SelraNia.Server's AccessController calls, read from and written to the netsqlazman_* tables of the SelraNia database.
// The numbers are those stored in the netsqlazman_* tables (the SelraNia SQL counts roles with itemtype = 0).
namespace NetSqlAzMan.Interfaces
{
	public enum WhereDefined : byte
	{
		/// <summary>
		/// Only Database is defined here; NetSqlAzMan's WhereDefined also has LDAP, Local and
		/// others.
		/// </summary>
		Database = 2
	}
}
