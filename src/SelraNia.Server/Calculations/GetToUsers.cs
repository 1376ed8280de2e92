/*
 * Delegate signature: a list of IDs in, IDNameItemWithStatus entries out.
 */
using System.Collections.Generic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Calculations
{
	public delegate List<IDNameItemWithStatus> GetToUsers(List<long> ids);
}
