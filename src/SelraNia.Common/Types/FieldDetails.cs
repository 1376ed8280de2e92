/*
 * A serializable change set for a field; Set writes the property named like the mask field and
 * DetailsMask reads or replaces every marked bit.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>Changes to a field: only the fields whose bit DetailsMask holds are applied.</summary>
	[Serializable]
	public class FieldDetails : DetailsBase<FieldDetailsValidFields>
	{
		/// <summary>
		/// Assigning directly marks no bit; only Set or DetailsMask does.
		/// </summary>
		public long[] AttachmentIDs { get; set; }
		public FieldDataTypeEnum DataType { get; set; }
		public long[] DecisionCC { get; set; }
		public long[] DecisionTo { get; set; }
		public string Description { get; set; }
		public long InheritsFrom { get; set; }
		public bool IsInfluencing { get; set; }
		/// <summary>
		/// Bool here but int in CreateFieldStruct; if Set reaches it, an int 1 becomes true and 0
		/// false through Convert.ChangeType.
		/// </summary>
		public bool IsKey { get; set; }
		public bool IsPrivate { get; set; }
		public bool IsRequired { get; set; }
		public long LookupParentID { get; set; }
		public long[] MeetingAbsents { get; set; }
		public long[] MeetingDistribution { get; set; }
		public long[] MeetingParticipants { get; set; }
		public string Name { get; set; }
		public long OwnerID { get; set; }
		public string Properties { get; set; }
		public long[] TaskCC { get; set; }
		public long[] TaskTo { get; set; }
		public long TemplateID { get; set; }
		public FieldUsageEnum Usage { get; set; }

		public FieldDetailsValidFields DetailsMask
		{
			get { return Mask; }
			set { Mask = value; }
		}
	}
}
