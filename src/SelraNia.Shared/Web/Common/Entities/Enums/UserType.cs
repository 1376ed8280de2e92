namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum UserType
	{
		CustomUser,
		Delegate,
		Full_Manager,
		NotifyOnly,
		User,
	}
}
