namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// The aggregate of a report column, as the int the column's settings hold.
	public static class AggregateTypeEnum
	{
		public const int NoAggregate = 0;
		public const int COUNT = 1;
		public const int SUM = 2;
		public const int AVG = 3;
		public const int MIN = 4;
		public const int MAX = 5;
		public const int COUNTITEM = 6;
	}
}
