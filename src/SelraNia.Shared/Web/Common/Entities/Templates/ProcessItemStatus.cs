/*
 * Five statuses valued 0 to 4 in declared order, so reordering them changes their numbers.
 */
namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public enum ProcessItemStatus
	{
		Closed,
		Completed,
		InProcess,
		Open,
		Rejected,
	}
}
