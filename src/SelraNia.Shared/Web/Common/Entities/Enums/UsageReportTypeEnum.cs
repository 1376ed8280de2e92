/*
 * Four usage report kinds, coded 0 to 3 as listed.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum UsageReportTypeEnum
	{
		Features,
		ManagementDelegates,
		SystemOverall,
		SystemPerUser,
	}
}
