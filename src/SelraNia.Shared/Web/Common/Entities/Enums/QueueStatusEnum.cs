namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum QueueStatusEnum
	{
		// ABQueue.Status: IsAutoInsertionDoc's SQL takes Status < 3 for a row not yet done (waiting, in progress), so the ends are 3 and up.
		Waiting = 1,
		InProgress = 2,
		// Done or failed: the first commit does not say which of the two is 3.
		Queued = 3,
		QueueFaild = 4,
	}
}
