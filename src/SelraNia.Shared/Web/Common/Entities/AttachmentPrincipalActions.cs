namespace SelraNia.Shared.Web.Common.Entities
{
	// What a principal may do with an attachment (ABAttachentPermission.Action).
	public enum AttachmentPrincipalActions
	{
		Readonly,
		Update,
		Delete,
	}
}
