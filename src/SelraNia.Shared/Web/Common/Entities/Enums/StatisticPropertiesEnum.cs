/*
 * Two statistic axis properties, coded 0 and 1 in listed order.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum StatisticPropertiesEnum
	{
		AxisXFieldGroup,
		SecondaryAxisYFieldGroup,
	}
}
