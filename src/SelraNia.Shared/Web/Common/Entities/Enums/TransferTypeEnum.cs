namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum TransferTypeEnum
	{
		// ByUser first: TransferUserHendler defaults to ByUser, and Enum.TryParse writes member 0 when it fails.
		ByUser,
		ByDates,
		ByIDs,
		ByTopic,
	}
}
