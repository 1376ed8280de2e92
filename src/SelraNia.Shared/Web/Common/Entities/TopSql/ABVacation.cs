/*
 * Maps ABVacations rows: a principal's VacationDate with a description and a SubDomains string. No
 * key attribute is declared.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABVacations")]
	public class ABVacation
	{
		public long PrincipalID { get; set; }
		public string SubDomains { get; set; }
		public DateTime VacationDate { get; set; }
		public string VacationDescription { get; set; }
	}
}
