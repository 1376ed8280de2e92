/*
 * Delegate signature: a user ID and an item in, an item out.
 */
using System.Collections.Generic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Calculations
{
	public delegate Item CreateItemAsAdmin(long userID, Item item);
}
