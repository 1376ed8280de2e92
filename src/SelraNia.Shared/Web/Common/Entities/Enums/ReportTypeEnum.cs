/*
 * Two report kinds, Outlook and View, coded 0 and 1.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ReportTypeEnum
	{
		Outlook,
		View,
	}
}
