/*
 * NPoco mapping of ABLicense, keyed by SubDomainID: the license text for a domain name, with a
 * flag for sub domains.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABLicense")]
	[PrimaryKey("SubDomainID")]
	public class ABLicense
	{
		public string DomainName { get; set; }
		public bool IsSubDomain { get; set; }
		public string License { get; set; }
		public long SubDomainID { get; set; }
	}
}
