namespace SelraNia.Common.Types
{
	/// <summary>
	/// User type codes, as ints. The type of a user the admin console saves (User.Type, ABUsers.UserType): User (10 in the
	/// code's SQL), NotifyOnly (40, the external users ImportLogic marks), CustomUser (no number in the code). How a principal acts for another (DelegateItem.UserType): Delegate, or Full_Manager, a manager
	/// with full rights over a subordinate's items (ServerWebModal gives a manager acting for a subordinate UserType 1).
	/// </summary>
	public static class UserType
	{
		public const int User = 10;
		public const int NotifyOnly = 40;
		public const int CustomUser = 3;

		public const int Delegate = 0;
		public const int Full_Manager = 1;
	}
}
