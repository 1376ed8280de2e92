// Stand-in for NetSqlAzMan, which is not to be had here: the storage, store, application, items and authorizations that
// SelraNia.Server's AccessController calls, read from and written to the netsqlazman_* tables of the SelraNia database.
// Code imports NetSqlAzMan.SqlProvider and uses nothing of it: the namespace only has to exist.
namespace NetSqlAzMan.SqlProvider
{
	public static class __NetSqlAzManNamespaceMarker
	{
	}
}
