namespace SelraNia.Server.Data
{
	/// <summary>
	/// ABPrincipals.PrincipalType as the data commands filter on it. User is 0 as in SelraNia.Common.Types.PrincipalTypeEnum
	/// (the same column); the code shows no number for Account.
	/// </summary>
	public enum PrincipalType
	{
		User = 0,
		Account
	}
}
