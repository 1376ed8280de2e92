/*
 * The admin console's data: a list of principals in base form.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	public class AdminData
	{
		public List<Base.PrincipalBase> Principals { get; set; }
	}
}
