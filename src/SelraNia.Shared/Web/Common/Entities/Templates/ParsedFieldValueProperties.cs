/*
 * Holds only data: a single string, Elaborate.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class ParsedFieldValueProperties
	{
		public string Elaborate { get; set; }
	}
}
