/*
 * A sort choice that holds only the name of the field to sort by.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class SortItem
	{
		public string SortField { get; set; }
	}
}
