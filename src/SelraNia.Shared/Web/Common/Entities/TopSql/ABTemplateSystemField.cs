/*
 * Maps ABTemplateSystemFields rows keyed by TemplateID and the string FieldName, recording whether
 * each system field is tracked.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABTemplateSystemFields")]
	[PrimaryKey("TemplateID,FieldName", AutoIncrement = false)]
	public class ABTemplateSystemField
	{
		public string FieldName { get; set; }
		public bool IsTracked { get; set; }
		public long TemplateID { get; set; }
	}
}
