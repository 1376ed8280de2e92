/*
 * Holds only data: a bookmark name and an integer option code.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class AutoInsertionData
	{
		public string ToBookmark { get; set; }
		public int ToOption { get; set; }
	}
}
