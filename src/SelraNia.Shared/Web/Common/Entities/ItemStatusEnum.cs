namespace SelraNia.Shared.Web.Common.Entities
{
	public enum ItemStatusEnum
	{
		// One code per status with ItemStatus: the first commit's drafts 1 and 11, StatusEnum's Completed/Closed 8 and Canceled 19.
		// The others have no first-commit number: kept, or (Important) moved to the free 4 where it met the draft 1.
		Active = 0,
		Important = 4,
		Action = 2,
		Document = 3,
		Draft = 11,
		Frozen = 5,
		Cancelled = 19,
		Completed = 8,
		Closed = 8,
		LibraryTemplateDraft = 1,
	}
}
