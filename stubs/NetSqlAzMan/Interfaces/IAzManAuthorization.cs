// Stand-in for NetSqlAzMan, which is not to be had here: the storage, store, application, items and authorizations that
// SelraNia.Server's AccessController calls, read from and written to the netsqlazman_* tables of the SelraNia database.
using System;

namespace NetSqlAzMan.Interfaces
{
	public interface IAzManAuthorization
	{
		int AuthorizationId { get; }

		IAzManItem Item { get; }

		IAzManSid SID { get; }

		AuthorizationType AuthorizationType { get; }

		DateTime? ValidFrom { get; }

		DateTime? ValidTo { get; }

		void Delete();
	}
}
