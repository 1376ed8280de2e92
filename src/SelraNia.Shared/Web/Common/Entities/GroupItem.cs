using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class GroupItem
	{
		public List<DelegateItem> GroupLookupValues { get; set; }
		public List<GroupMember> GroupMembers { get; set; }
		public List<GroupMember> GroupMembersIndirect { get; set; }
		public List<DelegateItem> GroupNames { get; set; }
	}
}
