namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// A recipient's status of an item on the dashboard, as the int the code compares and stores.
	// The numbers are this code's own: nothing in the callers or the SQL here fixes them.
	public static class DashboardStatusEnum
	{
		public const int Received = 1;
		public const int InProgress = 2;
		public const int ProcessInputSent = 3;
		public const int ProcessInputReceived = 4;
		public const int WaitingForApproval = 5;
		public const int Completed = 6;
		public const int Rejected = 7;
		public const int Draft = 8;
		public const int Forwarded = 9;
		public const int PostponedReceived = 101;
		public const int PostponedInProgress = 102;
		public const int PostponedProcessInputSent = 103;
		public const int PostponedProcessInputReceived = 104;
		public const int PostponedCompleted = 106;
		public const int PostponedRejected = 107;
		public const int PostponedDraft = 108;
	}
}
