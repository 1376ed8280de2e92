/*
 * NPoco mapping of ABFieldList: binds a field to a list. FullTemplate uses the first binding of
 * each field for its lookup values.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABFieldList")]
	[PrimaryKey("FieldID,ListID", AutoIncrement = false)]
	public class ABFieldList
	{
		public long FieldID { get; set; }
		public long ListID { get; set; }
	}
}
