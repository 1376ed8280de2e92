namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum QueueStatusEnum
	{
		InProgress,
		QueueFaild,
		Queued,
		Waiting,
	}
}
