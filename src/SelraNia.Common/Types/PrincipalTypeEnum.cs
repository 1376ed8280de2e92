namespace SelraNia.Common.Types
{
	public enum PrincipalTypeEnum
	{
		User = 1,
		Group = 2,
		// Person and Role: the first commit gives no stored code for these (DatabaseValidator writes them).
		Person,
		Role,
	}
}
