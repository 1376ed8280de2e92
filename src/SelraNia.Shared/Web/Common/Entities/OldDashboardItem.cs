/*
 * A named dashboard split into an upper and a lower list of screens.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class OldDashboardItem
	{
		public List<ScreenItem> LowerScreen { get; set; }
		public string Name { get; set; }
		public List<ScreenItem> UpperScreen { get; set; }
	}
}
