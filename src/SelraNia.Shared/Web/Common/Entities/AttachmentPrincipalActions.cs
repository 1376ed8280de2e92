namespace SelraNia.Shared.Web.Common.Entities
{
	// Flags: GridLogic compares an action with Update | Delete | Readonly.
	[System.Flags]
	public enum AttachmentPrincipalActions
	{
		Delete = 1,
		Readonly = 2,
		Update = 4,
	}
}
