namespace SelraNia.Common.Types
{
	/// <summary>Where an attachment belongs (AttachmentInfo.GetContext): with the item's files, inside its details, or with its e-mail.</summary>
	public enum AttachmentContextEnum
	{
		Local = 0,
		Details,
		Email,
	}
}
