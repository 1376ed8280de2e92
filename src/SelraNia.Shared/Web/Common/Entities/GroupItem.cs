using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class GroupItem
	{
		// empty until read: SaveGroup counts GroupNames whether or not it read them
		public GroupItem()
		{
			GroupLookupValues = new List<DelegateItem>();
			GroupMembers = new List<GroupMember>();
			GroupMembersIndirect = new List<GroupMember>();
			GroupNames = new List<DelegateItem>();
		}

		/// <summary>
		/// Only the constructor fills these lists. A setter can still put null in any of them, so a
		/// reader may meet null.
		/// </summary>
		public List<DelegateItem> GroupLookupValues { get; set; }
		public List<GroupMember> GroupMembers { get; set; }
		public List<GroupMember> GroupMembersIndirect { get; set; }
		public List<DelegateItem> GroupNames { get; set; }
	}
}
