namespace SelraNia.Common.Types
{
	/// <summary>The PrincipalDetailsValidFields values under the name older code uses for them.</summary>
	public static class PrincipalDetailsMask
	{
		public const PrincipalDetailsValidFields Email = PrincipalDetailsValidFields.Email;
		public const PrincipalDetailsValidFields Name = PrincipalDetailsValidFields.Name;
	}
}
