/*
 * Column definition with lower-case id, name, field and width, beside an integer DataType.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class GridColumn
	{
		public int DataType { get; set; }
		public string field { get; set; }
		public string id { get; set; }
		public string name { get; set; }
		public double width { get; set; }
	}
}
