namespace SelraNia.Common.Types
{
	/// <summary>The UserDetailsValidFields values under the name older code uses for them.</summary>
	public static class UserDetailsMask
	{
		public const UserDetailsValidFields Department = UserDetailsValidFields.Department;
		public const UserDetailsValidFields JobTitle = UserDetailsValidFields.JobTitle;
		public const UserDetailsValidFields PrincipalDetails = UserDetailsValidFields.PrincipalDetails;
		public const UserDetailsValidFields Type = UserDetailsValidFields.Type;
	}
}
