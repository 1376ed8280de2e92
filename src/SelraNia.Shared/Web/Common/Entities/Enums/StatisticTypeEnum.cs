/*
 * Six statistic kinds, coded 0 to 5 in the order listed.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum StatisticTypeEnum
	{
		Custom,
		Items,
		Series,
		TemplateCompletions,
		TemplateStatistics,
		Users,
	}
}
