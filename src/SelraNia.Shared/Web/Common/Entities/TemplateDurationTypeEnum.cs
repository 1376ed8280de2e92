namespace SelraNia.Shared.Web.Common.Entities
{
	// A template's duration unit (Template.Duration); the queries treat 1 as hours (ActualWorkDuration / 24 gives days).
	public static class TemplateDurationTypeEnum
	{
		public const int Hours = 1;
	}
}
