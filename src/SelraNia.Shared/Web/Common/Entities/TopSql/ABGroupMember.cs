/*
 * NPoco mapping of ABGroupMembers: a member of a group with an access right; group and member form
 * a caller-supplied key.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABGroupMembers")]
	[PrimaryKey("GroupID,MemberID", AutoIncrement = false)]
	public class ABGroupMember
	{
		public int AccessRight { get; set; }
		public long GroupID { get; set; }
		public long MemberID { get; set; }
	}
}
