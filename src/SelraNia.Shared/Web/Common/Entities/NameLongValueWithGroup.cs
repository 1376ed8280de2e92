/*
 * A name with a long value and a group number that may be null.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class NameLongValueWithGroup
	{
		public int? Group { get; set; }
		public string Name { get; set; }
		public long Value { get; set; }
	}
}
