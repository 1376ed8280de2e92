namespace SelraNia.Common.Types
{
	/// <summary>
	/// User type codes, as ints. The type of a user the admin console saves (User.Type, ABUsers.UserType): User,
	/// NotifyOnly, CustomUser (the numbers SelraNia.Shared.Web.Common.Entities.Enums.UserType gave them; nothing in the
	/// callers fixes them). How a principal acts for another (DelegateItem.UserType): Delegate, or Full_Manager, a manager
	/// with full rights over a subordinate's items (ServerWebModal gives a manager acting for a subordinate UserType 1).
	/// </summary>
	public static class UserType
	{
		public const int User = 1;
		public const int NotifyOnly = 2;
		public const int CustomUser = 3;

		public const int Delegate = 0;
		public const int Full_Manager = 1;
	}
}
