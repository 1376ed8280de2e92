using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class DashboardLabel
	{
		public string LabelKey { get; set; }
		public string LangKey { get; set; }
		public string Value { get; set; }
	}
}
