/*
 * A grouping text with DuplicateItems and Format flags; the two-argument constructor sets the
 * first two and leaves Format false.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class GroupingItem
	{
		public GroupingItem()
		{
		}

		public GroupingItem(bool duplicateItems, string grouping)
		{
			DuplicateItems = duplicateItems;
			Grouping = grouping;
		}

		public bool DuplicateItems { get; set; }
		public bool Format { get; set; }
		public string Grouping { get; set; }
	}
}
