namespace SelraNia.Shared.Web.Common.Entities
{
	public enum AttachmentPrincipalActions
	{
		Delete,
		Readonly,
		Update,
	}
}
