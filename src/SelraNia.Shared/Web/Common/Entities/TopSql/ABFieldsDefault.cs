/*
 * NPoco mapping of ABFieldsDefaults, with no key attribute: a default for a field within a
 * template, holding a value, a lookup id, a range and a name.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABFieldsDefaults")]
	public class ABFieldsDefault
	{
		public long CustomFieldID { get; set; }
		public long FieldID { get; set; }
		public long LookupID { get; set; }
		public string Name { get; set; }
		public string Range { get; set; }
		public long TemplateID { get; set; }
		public string Value { get; set; }
	}
}
