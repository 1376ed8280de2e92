using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Reports
{
	public class StatisticReport
	{
		/// <summary>
		/// Each lettered property holds one cell as text, whether the cell is a number or not;
		/// nothing here checks or converts its content, and there are no columns A to H.
		/// </summary>
		public string AA { get; set; }
		public string AB { get; set; }
		public string AC { get; set; }
		public string AD { get; set; }
		public string AE { get; set; }
		public string AF { get; set; }
		public string I { get; set; }
		public string J { get; set; }
		public string K { get; set; }
		public string L { get; set; }
		public string M { get; set; }
		public string N { get; set; }
		public string O { get; set; }
		public string P { get; set; }
		public string Q { get; set; }
		public string R { get; set; }
		public string RegulationIdentity { get; set; }
		public string RegulationName { get; set; }
		public string RegulationRating { get; set; }
		public string RegulationType { get; set; }
		public string ReperentAhifa { get; set; }
		public string S { get; set; }
		public string ShortUnit { get; set; }
		public string T { get; set; }
		public string U { get; set; }
		public string Unit { get; set; }
		public string V { get; set; }
		public string W { get; set; }
		public string X { get; set; }
		public string Y { get; set; }
		public string Z { get; set; }
		public string Ziut { get; set; }
	}
}
