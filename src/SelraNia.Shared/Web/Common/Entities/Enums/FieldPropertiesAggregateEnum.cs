namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// A report column's aggregate (an int), as AggregateTypeEnum.
	public static class FieldPropertiesAggregateEnum
	{
		/// <summary>
		/// This const is copied into each caller at build time, so rebuild them when NoAggregate
		/// changes.
		/// </summary>
		public const int None = AggregateTypeEnum.NoAggregate;
	}
}
