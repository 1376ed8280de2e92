/*
 * Plain class pairing an ID with its IsSolutionsOnly flag.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class StageViewItem
	{
		public long ID { get; set; }
		public bool IsSolutionsOnly { get; set; }
	}
}
