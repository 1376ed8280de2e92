namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// An item's OnTimeStatus: GetOnTimeStatus and the grid query answer these codes; the grid's LateTimeCompare reads -1 as late.
	public enum DashboardOnTimeStatusEnum
	{
		DoneWithinTarget,
		InJeopardy,
		InTarget,
		Late = -1,
		NotApplicable = 4,
	}
}
