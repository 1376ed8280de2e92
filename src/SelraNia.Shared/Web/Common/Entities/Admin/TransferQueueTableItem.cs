namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	public class TransferQueueTableItem
	{
	}
}
