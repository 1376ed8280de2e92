using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABVacation
	{
		public long PrincipalID { get; set; }
		public string SubDomains { get; set; }
		public DateTime VacationDate { get; set; }
		public string VacationDescription { get; set; }
	}
}
