namespace SelraNia.Common.Types
{
	/// <summary>The access right of a principal on an item (IDNameItemWithAccessRight.AccessRight, as an int): AUTHORS may edit it.</summary>
	public enum AccessRuleEnum
	{
		READERS = 0,
		AUTHORS = 1,
	}
}
