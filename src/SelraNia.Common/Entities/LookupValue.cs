/*
 * Exposes one lookup value record as typed properties, read and written through the Entity
 * helpers; its ID is the record's first column.
 */
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>A value of a lookup (list) field (its ABLookupValues record).</summary>
	public class LookupValue : Entity
	{
		public LookupValue(LookupValueDataSet data) : base(data)
		{
		}

		public long ID { get { return EntityID; } }
		public long FieldID { get { return Get("FieldID", 0L); } set { Set("FieldID", value); } }
		public string Value { get { return Get("Value", string.Empty); } set { Set("Value", value); } }
		public string Key { get { return Get("Key", (string)null); } set { Set("Key", value); } }
		/// <summary>
		/// Reads 0 when the column is missing or DBNull, and ParentID reports the same value.
		/// </summary>
		public long ParentLookupID { get { return Get("ParentLookupID", 0L); } set { Set("ParentLookupID", value); } }
		/// <summary>The parent value in a dependent list (same as ParentLookupID).</summary>
		public long ParentID { get { return ParentLookupID; } }
		public long SortOrder { get { return Get("SortOrder", 0L); } set { Set("SortOrder", value); } }
		/// <summary>
		/// A value with no Enabled column, or DBNull there, counts as enabled.
		/// </summary>
		public bool Enabled { get { return Get("Enabled", true); } set { Set("Enabled", value); } }
		public bool IsDefault { get { return Get("IsDefault", false); } set { Set("IsDefault", value); } }
		public string ExternalSourceKey { get { return Get("ExternalSourceKey", (string)null); } set { Set("ExternalSourceKey", value); } }
	}
}
