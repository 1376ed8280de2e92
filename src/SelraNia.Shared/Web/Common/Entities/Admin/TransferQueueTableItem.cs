namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	// A row of the transfer queue (ABTransferQueue) with the names of its users, as UsersLogic.GetTransfers selects it.
	public class TransferQueueTableItem : TopSql.ABTransferQueue
	{
		/// <summary>
		/// These are the display names shown beside the queue row's user IDs.
		/// </summary>
		public string CreatedByName { get; set; }
		public string SourceUserName { get; set; }
		public string TargetUserName { get; set; }
		public long TransferID { get; set; }
	}
}
