// Stand-in for NetSqlAzMan, which is not to be had here: the storage, store, application, items and authorizations that
// SelraNia.Server's AccessController calls, read from and written to the netsqlazman_* tables of the SelraNia database.
namespace NetSqlAzMan.Interfaces
{
	public interface IAzManSid
	{
		byte[] BinaryValue { get; }
	}
}
