namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// The type of a user the admin console saves (User.Type), as an int.
	// The numbers are this code's own: nothing in the callers or the SQL here fixes them.
	public static class UserType
	{
		public const int User = 1;
		public const int NotifyOnly = 2;
		public const int CustomUser = 3;
	}
}
