namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum QueueStatusEnum
	{
		// ABQueue.Status: a row not yet done is Status < 3 (IsAutoInsertionDoc) and NOT IN (-1, 3) (ServerWebModal), so -1 failed and 3 done.
		QueueFaild = -1,
		Queued = 3,
		// Waiting and in progress are under 3; which code each has is not known.
		Waiting = 1,
		InProgress = 2,
	}
}
