namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// Principal ids with a fixed meaning: 1 is the system principal (ItemCacheHelper's SystemUserID).
	public enum PrincipalConstContainer
	{
		SYSTEM = 1,
	}
}
