namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum DashboardOnTimeStatusEnum
	{
		DoneWithinTarget,
		InJeopardy,
		InTarget,
		Late,
		NotApplicable,
	}
}
