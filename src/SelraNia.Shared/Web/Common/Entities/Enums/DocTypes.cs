namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum DocTypes
	{
		ALL,
		All,
		Documents,
		ITEM,
		Meeting,
		MeetingDocument,
		MeetingItem,
		NEED,
		Task,
	}
}
