namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// What the current user may do with an item's attachment.
	public enum AttachmentPermissionType
	{
		None,
		ReadOnly,
		ReadUpdateDelete,
	}
}
