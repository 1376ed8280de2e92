using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABDocChild
	{
		public long ChildID { get; set; }
		public long ParentID { get; set; }
	}
}
