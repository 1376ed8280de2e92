/*
 * Looks up principals by one or many e-mail addresses, and returns delegation names for a
 * principal as EntityNameDataSet.
 */
using System.Collections.Generic;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;

namespace SelraNia.Common.API
{
	public interface IPrincipalLogic
	{
		Principal PrincipalByEmail(string email, bool force);
		List<Principal> PrincipalsByEmail(string[] emails, bool force = false);
		EntityNameDataSet GetDelegatedUsers(long principalID);
		EntityNameDataSet GetDelegatesNames(long principalID);
	}
}
