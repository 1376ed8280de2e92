namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum TransferQueueStatusEnum
	{
		// the Status codes of ABTransferQueue: New and Waiting as TransferUserHendler writes them (TransferStatusEnum); the
		// jobs host's TransferQueueWorker writes the others. Their numbers are not known.
		New = TransferStatusEnum.New,
		Waiting = TransferStatusEnum.Waiting,
		/// <summary>
		/// InProgress, Done and Failed are Waiting plus 1, 2 and 3, so they move whenever Waiting's
		/// value does.
		/// </summary>
		InProgress,
		Done,
		Failed,
	}
}
