namespace SelraNia.Shared.Web.Common.Entities
{
	public enum ItemStatusEnum
	{
		Active,
		Important,
		Action,
		Document,
		Draft,
		Frozen,
		Cancelled,
		Completed,
		Closed,
		LibraryTemplateDraft,
	}
}
