/*
 * Ten period names, coded 0 to 9 in the order listed.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum PeriodEnum
	{
		BETWEENDATES,
		Empty,
		IsExact,
		LASTXDAYS,
		NEXTXDAYS,
		Next,
		THISMONTH,
		THISQUARTER,
		THISWEEK,
		THISYEAR,
	}
}
