namespace SelraNia.Common.Types
{
	public enum DbType
	{
		String = 0,
		Int = 1,
		Double = 2,
		Date = 3,
		Bool = 4,
		DropDown = 5,
		Admin = 6,
	}
}
