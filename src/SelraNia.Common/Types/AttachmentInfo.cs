namespace SelraNia.Common.Types
{
	/// <summary>What the kind of an attachment implies.</summary>
	public static class AttachmentInfo
	{
		/// <summary>
		/// Details for the attachments that are part of the item's details (embedded documents, HTML, notes, text), whose
		/// change changes the details; Email for those of its e-mail and notifications; Local for the item's own files and links.
		/// </summary>
		public static AttachmentContextEnum GetContext(AttachmentTypeEnum attachType)
		{
			switch (attachType)
			{
				case AttachmentTypeEnum.EmbeddedDocument:
				case AttachmentTypeEnum.EmbeddedWithNotifications:
				case AttachmentTypeEnum.Html:
				case AttachmentTypeEnum.HtmlWithEdit:
				case AttachmentTypeEnum.Notes:
				case AttachmentTypeEnum.Text:
					return AttachmentContextEnum.Details;
				case AttachmentTypeEnum.AttachToEmail:
				case AttachmentTypeEnum.Email:
				case AttachmentTypeEnum.Message:
				case AttachmentTypeEnum.NotificationAttachment:
					return AttachmentContextEnum.Email;
				default:
					return AttachmentContextEnum.Local;
			}
		}
	}
}
