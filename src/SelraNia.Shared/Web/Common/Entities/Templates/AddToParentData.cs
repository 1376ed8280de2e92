using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class AddToParentData
	{
		public bool Distribute { get; set; }
		public Templates.ItemBase ParentItem { get; set; }
		public Templates.ItemBase SubItem { get; set; }
	}
}
