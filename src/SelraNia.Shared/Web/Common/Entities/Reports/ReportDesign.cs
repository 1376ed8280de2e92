/*
 * Layout choices for a report: page orientation and limits on updates and comments.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Reports
{
	public class ReportDesign
	{
		public ReportDesign()
		{
		}

		/// <summary>
		/// Sets all three at once; the empty constructor leaves orientation at the enum's zero
		/// value and both limits at 0.
		/// </summary>
		public ReportDesign(Enums.PageOrientationEnum pageOrientation, int limitUpdates, int limitComments)
		{
			PageOrientation = pageOrientation;
			LimitUpdates = limitUpdates;
			LimitComments = limitComments;
		}

		public int LimitComments { get; set; }
		public int LimitUpdates { get; set; }
		public Enums.PageOrientationEnum PageOrientation { get; set; }
	}
}
