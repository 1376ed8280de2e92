using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABLicenseSubDomainsAddin
	{
		public string Addin { get; set; }
		public string SubDomain { get; set; }
	}
}
