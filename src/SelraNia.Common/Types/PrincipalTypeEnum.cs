namespace SelraNia.Common.Types
{
	public enum PrincipalTypeEnum
	{
		User = 0,
		Group = 1,
		Person,
		Role,
	}
}
