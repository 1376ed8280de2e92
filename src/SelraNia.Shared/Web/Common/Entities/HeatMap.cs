/*
 * Heat map settings: a field, a calculation field number, and red and yellow thresholds kept as
 * text.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class HeatMap
	{
		public int CalculationField { get; set; }
		public string Field { get; set; }
		public string RedValueFrom { get; set; }
		public string YellowValueFrom { get; set; }
	}
}
