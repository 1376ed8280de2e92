using System;

namespace SelraNia.Common.Entities.Objects
{
	/// <summary>A custom field (definition or value) as GetDocsByKeyField returns it.</summary>
	public class LimitedCustomField
	{
		public long DocID { get; set; }
		public long FieldID { get; set; }
		public string FieldName { get; set; }
		public int DataType { get; set; }
		public string StringValue { get; set; }
		public long? IntValue { get; set; }
		public double? FloatValue { get; set; }
		public DateTime? DateValue { get; set; }
	}
}
