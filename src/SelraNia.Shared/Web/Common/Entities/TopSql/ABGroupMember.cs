using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABGroupMember
	{
		public int AccessRight { get; set; }
		public long GroupID { get; set; }
		public long MemberID { get; set; }
	}
}
