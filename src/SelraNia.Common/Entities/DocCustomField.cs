/*
 * Copies one custom-field row into a plain object, turning database nulls into 0, null or
 * Entity.NULL_DATE so that callers never see DBNull. A value is stored in one of four typed
 * columns. Value returns the first of them that is not empty, and IsNullValue records whether all
 * four were null in the row.
 */
using System;
using System.Data;

namespace SelraNia.Common.Entities
{
	/// <summary>A custom field value of an item (its ABCustomFields record).</summary>
	public class DocCustomField
	{
		public DocCustomField(DataRow row)
		{
			DocID = Convert.ToInt64(row["DocID"]);
			FieldID = Convert.ToInt64(row["FieldID"]);
			PrincipalID = row.IsNull("PrincipalID") ? 0 : Convert.ToInt64(row["PrincipalID"]);
			StringValue = row["StringValue"] as string;
			if (!row.IsNull("IntValue"))
				IntValue = Convert.ToInt64(row["IntValue"]);
			if (!row.IsNull("FloatValue"))
				FloatValue = Convert.ToSingle(row["FloatValue"]);
			DateValue = row.IsNull("DateValue") ? Entity.NULL_DATE : (DateTime)row["DateValue"];
			// PropertiesJSON and IsManualCalc are optional columns. Rows from tables without them
			// get null and false.
			PropertiesJSON = row.Table.Columns.Contains("PropertiesJSON") ? row["PropertiesJSON"] as string : null;
			IsManualCalc = row.Table.Columns.Contains("IsManualCalc") && !row.IsNull("IsManualCalc") && (bool)row["IsManualCalc"];
			// IsNullValue is fixed here at construction and does not follow later changes made
			// through the value setters.
			IsNullValue = row.IsNull("StringValue") && row.IsNull("IntValue") && row.IsNull("FloatValue") && row.IsNull("DateValue");
		}

		public long DocID { get; private set; }
		public long FieldID { get; private set; }
		public long PrincipalID { get; private set; }
		public string StringValue { get; set; }
		public long IntValue { get; set; }
		public float FloatValue { get; set; }
		public DateTime DateValue { get; set; }
		public bool IsManualCalc { get; set; }
		/// <summary>The value's properties (ABCustomFields.PropertiesJSON: the elaboration and the like), as JSON.</summary>
		public string PropertiesJSON { get; set; }
		public bool IsNullValue { get; private set; }

		/// <summary>Boolean fields are stored in IntValue (1 = true).</summary>
		public bool BoolValue
		{
			get { return IntValue != 0; }
		}

		/// <summary>The first stored value: text, else number, else date.</summary>
		public object Value
		{
			get
			{
				// Zero counts as empty in this chain, so a field holding 0 with no text and no
				// date returns null.
				if (StringValue != null)
					return StringValue;
				if (IntValue != 0)
					return IntValue;
				if (FloatValue != 0f)
					return FloatValue;
				if (!Entity.IsNullDate(DateValue))
					return DateValue;
				return null;
			}
		}
	}
}
