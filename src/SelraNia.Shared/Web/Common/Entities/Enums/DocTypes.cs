namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum DocTypes
	{
		MeetingDocument,
		MeetingItem,
	}
}
