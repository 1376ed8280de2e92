/*
 * Holds only data: an integer Type code and a string Value.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class TemplatePracticeActionParameter
	{
		public int Type { get; set; }
		public string Value { get; set; }
	}
}
