/*
 * An item's attachment as a data carrier: its ids, the owning doc and optional field, who attached
 * it, for which delegate and when, the content bytes with a hash and size, two lock properties,
 * the current user's permission and a list of view permissions.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class Attachment
	{
		public long AttachID { get; set; }
		public SelraNia.Common.Types.AttachmentTypeEnum AttachType { get; set; }
		public long AttachedBy { get; set; }
		public long AttachedByDelegate { get; set; }
		public DateTime? AttachedOn { get; set; }
		public AttachmentLock AttachmentLock { get; set; }
		public byte[] BinaryData { get; set; }
		public string DisplayText { get; set; }
		public long DocID { get; set; }
		public long? FieldId { get; set; }
		public byte[] Hash { get; set; }
		public long ID { get; set; }
		public AttachmentLock Lock { get; set; }
		public string Name { get; set; }
		public Enums.AttachmentPermissionType Permission { get; set; }
		public long Size { get; set; }
		public int TStamp { get; set; }
		public List<TopSql.ABAttachentPermission> ViewAttachment { get; set; }
	}
}
