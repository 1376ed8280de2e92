/*
 * Links a child ID to a parent ID, with a subject text.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ViewSubItems
	{
		public long ChildID { get; set; }
		public long ParentID { get; set; }
		public string Subject { get; set; }
	}
}
