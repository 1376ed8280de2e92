/*
 * One import row that pairs a delegate's email with a principal's email.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	public class ABPrincipalRightsInport
	{
		public string DelegateEmail { get; set; }
		public string PrincipalEmail { get; set; }
	}
}
