/*
 * NPoco mapping of ABFieldsLabels, keyed by the generated ID: the labels and value labels of a
 * field within a template, under a name.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABFieldsLabels")]
	[PrimaryKey("ID")]
	public class ABFieldsLabel
	{
		public long FieldID { get; set; }
		public long ID { get; set; }
		public string Labels { get; set; }
		public string Name { get; set; }
		public long TemplateID { get; set; }
		public string ValuesLabels { get; set; }
	}
}
