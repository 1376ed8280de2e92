/*
 * Maps ABLicenseSubDomainsAddins rows; the key is the SubDomain and Addin pair, set by the caller
 * and not generated.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABLicenseSubDomainsAddins")]
	[PrimaryKey("SubDomain,Addin", AutoIncrement = false)]
	public class ABLicenseSubDomainsAddin
	{
		public string Addin { get; set; }
		public string SubDomain { get; set; }
	}
}
