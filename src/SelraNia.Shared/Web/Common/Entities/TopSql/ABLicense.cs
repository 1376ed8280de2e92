using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABLicense
	{
		public string DomainName { get; set; }
		public bool IsSubDomain { get; set; }
		public string License { get; set; }
		public long SubDomainID { get; set; }
	}
}
