namespace SelraNia.Common.Types
{
	/// <summary>A user's interface language (PrincipalDetails.Interface); None keeps the stored one.</summary>
	public enum UserInterfaceEnum
	{
		None = 0
	}
}
