/*
 * A named dashboard made of its screens and the panes whose values affect other tiles.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class DashboardItem
	{
		public List<AffectingPane> AffectingPanes { get; set; }
		public string Name { get; set; }
		public List<ScreenItem> Screens { get; set; }
	}
}
