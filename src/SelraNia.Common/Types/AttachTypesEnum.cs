namespace SelraNia.Common.Types
{
	/// <summary>How a template attachment is kept (ABAttachments.AttachType, compared as an int): DirectAttachment has its data stored with it.</summary>
	public enum AttachTypesEnum
	{
		DirectAttachment = (int)AttachmentTypeEnum.Attachment,
	}
}
