// Stand-in for NetSqlAzMan, which is not to be had here: the storage, store, application, items and authorizations that
// SelraNia.Server's AccessController calls, read from and written to the netsqlazman_* tables of the SelraNia database.
using System;
using System.Collections.Generic;

namespace NetSqlAzMan.Interfaces
{
	public interface IAzManItem
	{
		int ItemId { get; }

		string Name { get; }

		string Description { get; }

		ItemType ItemType { get; }

		Dictionary<string, IAzManAttribute<IAzManItem>> Attributes { get; }

		AuthorizationType CheckAccess(IAzManDBUser dbUser, DateTime validFor, params KeyValuePair<string, object>[] contextParameters);

		IAzManAuthorization CreateAuthorization(IAzManSid owner, WhereDefined ownerSidWhereDefined, IAzManSid sid, WhereDefined sidWhereDefined, AuthorizationType authorizationType, DateTime? validFrom, DateTime? validTo);

		IAzManAuthorization[] GetAuthorizationsOfMember(IAzManSid member);
	}
}
