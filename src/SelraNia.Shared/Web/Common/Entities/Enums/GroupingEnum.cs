/*
 * NoGrouping is 0 and NoSort is 1, so a default value means NoGrouping.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum GroupingEnum
	{
		NoGrouping,
		NoSort,
	}
}
