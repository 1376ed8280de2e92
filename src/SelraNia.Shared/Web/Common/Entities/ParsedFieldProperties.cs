using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ParsedFieldProperties
	{
		public string ElaborateJSON { get; set; }
		public int Height { get; set; }
		public string Hide { get; set; }
		public string History { get; set; }
		public string RangesJSON { get; set; }
		public int Width { get; set; }
	}
}
