namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum DocsFieldType
	{
		DateAndTime,
		MultipleUsers,
		SingleUser,
	}
}
