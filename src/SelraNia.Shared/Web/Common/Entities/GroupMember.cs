/*
 * Plain holder linking a member to a group by id, with the member's name, a role text and an int
 * RoleID.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class GroupMember
	{
		public long GroupID { get; set; }
		public long MemberID { get; set; }
		public string MemberName { get; set; }
		public string Role { get; set; }
		public int RoleID { get; set; }
	}
}
