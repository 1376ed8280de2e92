/*
 * A serializable new-field request; DetailsMask reads and writes the base class mask, so assigning
 * it replaces any bits Set marked.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>A new field: only the fields whose bit DetailsMask holds are applied.</summary>
	[Serializable]
	public class CreateFieldStruct : DetailsBase<FieldDetailsValidFields>
	{
		public FieldDataTypeEnum DataType { get; set; }
		public string Description { get; set; }
		public long InheritsFrom { get; set; }
		public bool IsInfluencing { get; set; }
		/// <summary>
		/// An int here; if Set reaches it, a bool true becomes 1 and false 0 through
		/// Convert.ChangeType.
		/// </summary>
		public int IsKey { get; set; }
		public bool IsPrivate { get; set; }
		public bool IsRequired { get; set; }
		public long LookupParentID { get; set; }
		public string Name { get; set; }
		public long OwnerID { get; set; }
		public string Properties { get; set; }
		public FieldUsageEnum Usage { get; set; }

		public FieldDetailsValidFields DetailsMask
		{
			get { return Mask; }
			set { Mask = value; }
		}
	}
}
