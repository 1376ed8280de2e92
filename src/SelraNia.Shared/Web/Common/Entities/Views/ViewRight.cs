/*
 * Gives a member ID an integer access right on a view.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class ViewRight
	{
		public int AccessRight { get; set; }
		public long MemberID { get; set; }
		public long ViewID { get; set; }
	}
}
