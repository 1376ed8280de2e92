/*
 * Maps an attachment record onto typed properties that are read and written by column name through
 * the Entity base's Get and Set, each Get given a fallback. The record names its creator columns
 * AttachedBy, AttachedByDelegate and AttachedOn, so CreatedBy and CreatedOn hide the base members
 * in order to read those columns. Edit and delete rights come from the current thread's session
 * and from the owning item, which is fetched through DocCache.
 */
using System;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>An attachment of an item or template (its ABAttachments record).</summary>
	public class Attachment : Entity
	{
		public Attachment(AttachmentDataSet data) : base(data)
		{
		}

		public long AttachID { get { return EntityID; } }
		public long DocID { get { return Get("DocID", 0L); } set { Set("DocID", value); } }
		public string Name { get { return Get("Name", string.Empty); } set { Set("Name", value); } }
		public string Notes { get { return Get("Notes", (string)null); } set { Set("Notes", value); } }
		public string DisplayText { get { return Get("DisplayText", (string)null); } set { Set("DisplayText", value); } }
		public AttachmentTypeEnum AttachType { get { return Get("AttachType", default(AttachmentTypeEnum)); } set { Set("AttachType", value); } }
		public int Size { get { return Get("Size", 0); } set { Set("Size", value); } }
		// ABAttachments names its creator AttachedBy / AttachedByDelegate / AttachedOn (AddAttachment's parameters, the item SQL's columns).
		public new long CreatedBy { get { return Get("AttachedBy", 0L); } set { Set("AttachedBy", value); } }
		public new DateTime CreatedOn { get { return AttachedOn; } set { AttachedOn = value; } }
		public long CreatedByDelegate { get { return Get("AttachedByDelegate", 0L); } set { Set("AttachedByDelegate", value); } }
		/// <summary>
		/// The fallback is the base CreatedOn. CreatedOn in turn reads AttachedOn, so the two
		/// properties always give the same date.
		/// </summary>
		public DateTime AttachedOn { get { return Get("AttachedOn", base.CreatedOn); } set { Set("AttachedOn", value); } }
		public byte[] BinaryData { get { return Get("BinaryData", (byte[])null); } set { Set("BinaryData", value); } }

		private Doc Doc
		{
			// A DocID of 0 or below yields no item, and CanEdit then depends on CreatedBy alone.
			get { return DocID > 0 ? DocCache.GetDoc(DocID) : null; }
		}

		/// <summary>The creator may edit the attachment while the item accepts attachments.</summary>
		public bool CanEdit
		{
			get
			{
				CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
				Doc doc = Doc;
				// Without a session nobody may edit. Otherwise the creator may edit, and so may
				// any account for which the item's IsOwner is true.
				return session != null && (CreatedBy == session.AccountID || (doc != null && doc.IsOwner));
			}
		}

		public bool CanDelete
		{
			get { return CanEdit; }
		}
	}
}
