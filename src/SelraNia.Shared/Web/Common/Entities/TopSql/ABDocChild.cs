/*
 * NPoco mapping of ABDocChildren: one parent-to-child link between documents, the pair being a
 * caller-supplied key.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABDocChildren")]
	[PrimaryKey("ParentID,ChildID", AutoIncrement = false)]
	public class ABDocChild
	{
		public long ChildID { get; set; }
		public long ParentID { get; set; }
	}
}
