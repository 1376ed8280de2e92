/*
 * Constants that give the UserDetailsValidFields bits under the names older code uses; each equals
 * its enum value, so both spellings mark the same field.
 */
namespace SelraNia.Common.Types
{
	/// <summary>The UserDetailsValidFields values under the name older code uses for them.</summary>
	public static class UserDetailsEnum
	{
		public const UserDetailsValidFields Department = UserDetailsValidFields.Department;
		/// <summary>
		/// This is the same bit that UserDetailsValidFields also names IsPublicDirty.
		/// </summary>
		public const UserDetailsValidFields IsPrivate = UserDetailsValidFields.IsPrivate;
		public const UserDetailsValidFields JobTitle = UserDetailsValidFields.JobTitle;
		public const UserDetailsValidFields PrincipalDetails = UserDetailsValidFields.PrincipalDetails;
		public const UserDetailsValidFields UserClient = UserDetailsValidFields.UserClient;
		public const UserDetailsValidFields UserDelegates = UserDetailsValidFields.UserDelegates;
		public const UserDetailsValidFields UserType = UserDetailsValidFields.UserType;
	}
}
