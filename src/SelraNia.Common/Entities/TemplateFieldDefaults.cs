/*
 * Copies one field-default row into plain properties when the object is built. Null ID columns
 * become 0 and text columns become null.
 */
using System;
using System.Data;

namespace SelraNia.Common.Entities
{
	/// <summary>A default value a template gives a field (its ABFieldsDefaults record).</summary>
	public class TemplateFieldDefaults
	{
		public TemplateFieldDefaults(DataRow row)
		{
			ID = row.IsNull("ID") ? 0 : Convert.ToInt64(row["ID"]);
			// Only TemplateID is required: a DBNull there makes Convert.ToInt64 throw.
			TemplateID = Convert.ToInt64(row["TemplateID"]);
			FieldID = row.IsNull("FieldID") ? 0 : Convert.ToInt64(row["FieldID"]);
			CustomFieldID = row.IsNull("CustomFieldID") ? 0 : Convert.ToInt64(row["CustomFieldID"]);
			LookupID = row.IsNull("LookupID") ? 0 : Convert.ToInt64(row["LookupID"]);
			// The "as string" cast gives null both for DBNull and for any value that is not a
			// string.
			Name = row["Name"] as string;
			Value = row["Value"] as string;
		}

		public long ID { get; private set; }
		public long TemplateID { get; private set; }
		public long FieldID { get; set; }
		public long CustomFieldID { get; set; }
		public long LookupID { get; set; }
		public string Name { get; set; }
		public string Value { get; set; }
	}
}
