namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// An item's priority as the int Item.Priority holds.
	public static class ItemPriority
	{
		public const int Low = 0;
		public const int Medium = 1;
		public const int High = 2;
	}
}
