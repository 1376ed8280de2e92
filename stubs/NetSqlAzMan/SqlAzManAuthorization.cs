// Stand-in for NetSqlAzMan, which is not to be had here: the storage, store, application, items and authorizations that
// SelraNia.Server's AccessController calls, read from and written to the netsqlazman_* tables of the SelraNia database.
using System;
using System.Data.SqlClient;
using NetSqlAzMan.Interfaces;

namespace NetSqlAzMan
{
	internal class SqlAzManAuthorization : IAzManAuthorization
	{
		private readonly SqlAzManStorage storage;

		public SqlAzManAuthorization(SqlAzManStorage storage, int authorizationId, AuthorizationType type, DateTime? validFrom, DateTime? validTo)
		{
			this.storage = storage;
			AuthorizationId = authorizationId;
			AuthorizationType = type;
			ValidFrom = validFrom;
			ValidTo = validTo;
		}

		public int AuthorizationId { get; private set; }

		public AuthorizationType AuthorizationType { get; private set; }

		public DateTime? ValidFrom { get; private set; }

		public DateTime? ValidTo { get; private set; }

		public void Delete()
		{
			storage.Execute("DELETE FROM dbo.netsqlazman_AuthorizationsTable WHERE AuthorizationId = @id", c => c.ExecuteNonQuery(),
				new SqlParameter("@id", AuthorizationId));
		}
	}
}
