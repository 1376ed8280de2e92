namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum TransferTypeEnum
	{
		ByDates,
		ByIDs,
		ByTopic,
		ByUser,
	}
}
