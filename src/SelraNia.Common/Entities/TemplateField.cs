/*
 * Copies one template-field row into plain properties when the object is built, so later changes
 * to the row do not show here. Null columns get defaults.
 */
using System;
using System.Data;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>A field as a template uses it (its ABTemplateFields record).</summary>
	public class TemplateField
	{
		public TemplateField(DataRow row)
		{
			// TemplateID and FieldID must not be null, because Convert.ToInt64 throws on DBNull.
			// The other columns fall back to defaults instead.
			TemplateID = Convert.ToInt64(row["TemplateID"]);
			FieldID = Convert.ToInt64(row["FieldID"]);
			SortIndex = row.IsNull("SortIndex") ? 0f : Convert.ToSingle(row["SortIndex"]);
			Usage = row.IsNull("Usage") ? default(FieldUsageEnum) : (FieldUsageEnum)Convert.ToInt32(row["Usage"]);
			Required = !row.IsNull("Required") && Convert.ToBoolean(row["Required"]);
			// A null Enabled counts as true, whereas a null Required, IsKey or IsInfluencing
			// counts as false.
			Enabled = row.IsNull("Enabled") || Convert.ToBoolean(row["Enabled"]);
			IsKey = !row.IsNull("IsKey") && Convert.ToBoolean(row["IsKey"]);
			IsInfluencing = !row.IsNull("IsInfluencing") && Convert.ToBoolean(row["IsInfluencing"]);
		}

		public long TemplateID { get; private set; }
		public long FieldID { get; private set; }
		public float SortIndex { get; set; }
		public FieldUsageEnum Usage { get; set; }
		public bool Required { get; set; }
		public bool Enabled { get; set; }
		public bool IsKey { get; set; }
		public bool IsInfluencing { get; set; }
	}
}
