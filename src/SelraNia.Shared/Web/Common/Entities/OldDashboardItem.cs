using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class OldDashboardItem
	{
		public List<object> LowerScreen { get; set; }
		public string Name { get; set; }
		public List<object> UpperScreen { get; set; }
	}
}
