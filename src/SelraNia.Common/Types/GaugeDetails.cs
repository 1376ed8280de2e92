/*
 * Serializable plain data for one gauge: three colour-band percentages, the scale's minimum and
 * maximum, the pointer's value, height and width as ints, and colour set, shape and type as free
 * strings. No member checks the values or relates them to each other.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>A dashboard gauge's look and value.</summary>
	[Serializable]
	public class GaugeDetails
	{
		public long GaugeID { get; set; }
		public string Name { get; set; }
		public double RedPrecentage { get; set; }
		public double YellowPrecentage { get; set; }
		public double GreenPrecentage { get; set; }
		public double MaxScale { get; set; }
		public double MinScale { get; set; }
		public bool ShowScale { get; set; }
		public double PointerValue { get; set; }
		public int Height { get; set; }
		public int Width { get; set; }
		public string GaugeColorSet { get; set; }
		public string GaugeShape { get; set; }
		public string GaugeType { get; set; }
	}
}
