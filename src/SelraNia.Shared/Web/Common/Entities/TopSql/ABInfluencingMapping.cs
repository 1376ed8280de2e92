/*
 * NPoco mapping of ABInfluencingMappings: within a template, ties a field and its influencing
 * field to a column of an influencing table.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABInfluencingMappings")]
	[PrimaryKey("ID")]
	public class ABInfluencingMapping
	{
		public string ColumnName { get; set; }
		public long FieldID { get; set; }
		public long ID { get; set; }
		public long InfluencingFieldID { get; set; }
		public long TableID { get; set; }
		public long TemplateID { get; set; }
	}
}
