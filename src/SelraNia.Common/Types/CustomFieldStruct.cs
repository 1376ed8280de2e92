using System;

namespace SelraNia.Common.Types
{
	/// <summary>The value of one custom field of a document. Unset numbers are long.MinValue / float.MinValue, unset dates DateTime.MinValue.</summary>
	[Serializable]
	public class CustomFieldStruct
	{
		public CustomFieldStruct()
		{
			IntValue = long.MinValue;
			FloatValue = float.MinValue;
			DateValue = DateTime.MinValue;
		}

		public long DocID { get; set; }
		public long FieldID { get; set; }
		public string StringValue { get; set; }
		public string DisplayStringValue { get; set; }
		public long IntValue { get; set; }
		public double FloatValue { get; set; }
		public DateTime DateValue { get; set; }
		public string ExtraValue { get; set; }
		public string PropertiesJSON { get; set; }
		/// <summary>The value is the one already stored: nothing to save.</summary>
		public bool Unchanged { get; set; }
		public bool IsManualCalc { get; set; }
	}
}
