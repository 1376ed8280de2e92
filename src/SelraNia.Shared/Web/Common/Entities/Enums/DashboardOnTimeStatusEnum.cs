namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// An item's OnTimeStatus: GetOnTimeStatus and the grid query answer these codes; the grid's LateTimeCompare reads -1 as late; the statistic tables count 8 as closed (Modal.cs, ServerDashboardModal.cs: case 8).
	public enum DashboardOnTimeStatusEnum
	{
		DoneWithinTarget = 8,
		InJeopardy,
		InTarget,
		Late = -1,
		NotApplicable = 4,
	}
}
