namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum DashboardStatusEnum
	{
		Completed,
		Draft,
		Forwarded,
		InProgress,
		PostponedCompleted,
		PostponedDraft,
		PostponedInProgress,
		PostponedProcessInputReceived,
		PostponedProcessInputSent,
		PostponedReceived,
		PostponedRejected,
		ProcessInputReceived,
		ProcessInputSent,
		Received,
		Rejected,
		WaitingForApproval,
	}
}
