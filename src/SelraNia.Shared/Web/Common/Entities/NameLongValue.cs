/*
 * A name with a value; despite the class name, Value is an int.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class NameLongValue
	{
		public string Name { get; set; }
		public int Value { get; set; }
	}
}
