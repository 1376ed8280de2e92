/*
 * NPoco mapping of ABExternalDraftItems: a draft document started from an external form, with its
 * login name.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABExternalDraftItems")]
	[PrimaryKey("ID")]
	public class ABExternalDraftItem
	{
		public long DocID { get; set; }
		public long FormID { get; set; }
		public string LoginName { get; set; }
	}
}
