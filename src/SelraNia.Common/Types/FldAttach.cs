namespace SelraNia.Common.Types
{
	/// <summary>The attachment kinds that go with an item's e-mail (as ints, the AttachmentTypeEnum codes).</summary>
	public enum FldAttach
	{
		StartAttach = (int)AttachmentTypeEnum.AttachToEmail,
		Attachment = (int)AttachmentTypeEnum.Attachment,
	}
}
