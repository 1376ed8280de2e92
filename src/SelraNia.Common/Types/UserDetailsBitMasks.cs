namespace SelraNia.Common.Types
{
	/// <summary>The UserDetailsValidFields values under the name older code uses for them.</summary>
	public static class UserDetailsBitMasks
	{
		public const UserDetailsValidFields IsPublicDirty = UserDetailsValidFields.IsPublicDirty;
		public const UserDetailsValidFields PrincipalDetailsDirty = UserDetailsValidFields.PrincipalDetailsDirty;
		public const UserDetailsValidFields TypeDirty = UserDetailsValidFields.TypeDirty;
	}
}
