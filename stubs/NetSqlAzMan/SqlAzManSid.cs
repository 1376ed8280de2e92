// Stand-in for NetSqlAzMan, which is not to be had here: the storage, store, application, items and authorizations that
// SelraNia.Server's AccessController calls, read from and written to the netsqlazman_* tables of the SelraNia database.
using NetSqlAzMan.Interfaces;

namespace NetSqlAzMan
{
	internal class SqlAzManSid : IAzManSid
	{
		public SqlAzManSid(byte[] binaryValue)
		{
			BinaryValue = binaryValue;
		}

		public byte[] BinaryValue { get; private set; }
	}
}
