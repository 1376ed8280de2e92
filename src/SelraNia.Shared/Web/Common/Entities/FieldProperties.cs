/*
 * A report column's settings: the field, its width and column type, English and Hebrew titles, and
 * an aggregate code (an AggregateTypeEnum value) with its own titles.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class FieldProperties
	{
		public int AggregateType { get; set; }
		public string EnglishAggregateTitle { get; set; }
		public string EnglishTitle { get; set; }
		public long FieldID { get; set; }
		public string HebrewAggregateTitle { get; set; }
		public string HebrewTitle { get; set; }
		public string Name { get; set; }
		public Enums.ColumnEnum Type { get; set; }
		public int Width { get; set; }
	}
}
