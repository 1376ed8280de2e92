namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum AggregateTypeEnum
	{
		AVG,
		COUNT,
		COUNTITEM,
		MAX,
		MIN,
		NoAggregate,
		SUM,
	}
}
