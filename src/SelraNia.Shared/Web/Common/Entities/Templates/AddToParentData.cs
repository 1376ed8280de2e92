/*
 * What adding a sub item to a parent needs: both items and a Distribute flag, all set together by
 * the second constructor.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class AddToParentData
	{
		public AddToParentData()
		{
		}

		public AddToParentData(ItemBase parentItem, ItemBase subItem, bool distribute)
		{
			ParentItem = parentItem;
			SubItem = subItem;
			Distribute = distribute;
		}

		public bool Distribute { get; set; }
		public ItemBase ParentItem { get; set; }
		public ItemBase SubItem { get; set; }
	}
}
