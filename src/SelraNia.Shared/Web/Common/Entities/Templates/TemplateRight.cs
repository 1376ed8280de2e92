using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class TemplateRight : TopSql.ABTemplateRight
	{
		public bool IsNew { get; set; }
		public string PrincipalName { get; set; }
	}
}
