/*
 * NPoco mapping of ABCustomFields: a field's value on a document for one principal, the three ids
 * forming a caller-supplied key. The value is kept as text in a date, float, int or string column.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABCustomFields")]
	[PrimaryKey("DocID,FieldID,PrincipalID", AutoIncrement = false)]
	public class ABCustomField
	{
		public string DateValue { get; set; }
		public long DocID { get; set; }
		public string Extra { get; set; }
		public long FieldID { get; set; }
		public string FloatValue { get; set; }
		public string IntValue { get; set; }
		public bool IsManualCalc { get; set; }
		public long PrincipalID { get; set; }
		public string PropertiesJSON { get; set; }
		public string StringValue { get; set; }
	}
}
