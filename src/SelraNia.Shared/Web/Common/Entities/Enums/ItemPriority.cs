namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// An item's priority as the int Item.Priority holds.
	public static class ItemPriority
	{
		// The stored codes, as PriorityEnum: Low 1, Normal 2, High 3.
		public const int Low = 1;
		public const int Medium = 2;
		public const int High = 3;
	}
}
