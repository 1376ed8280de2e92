using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Reports
{
	public class ReportDesign
	{
		public int LimitComments { get; set; }
		public int LimitUpdates { get; set; }
		public Enums.PageOrientationEnum PageOrientation { get; set; }
	}
}
