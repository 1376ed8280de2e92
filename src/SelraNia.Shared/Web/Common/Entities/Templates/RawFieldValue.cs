/*
 * Holds only data: one field's raw value on one item, with a string beside nullable long, double
 * and date slots, a DataType code, extra text, properties JSON, a manual-calc flag and a
 * principal.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class RawFieldValue
	{
		public int DataType { get; set; }
		public DateTime? DateValue { get; set; }
		public long DocID { get; set; }
		public string Extra { get; set; }
		public long FieldID { get; set; }
		public double? FloatValue { get; set; }
		public long? IntValue { get; set; }
		public bool IsManualCalc { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
		public string PropertiesJSON { get; set; }
		public string StringValue { get; set; }
	}
}
