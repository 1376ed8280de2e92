namespace SelraNia.Shared.Web.Common.Entities
{
	public enum ItemStatusEnum
	{
		// One code per status with ItemStatus: the stored drafts 1 and 11, StatusEnum's Completed/Closed 8 and Canceled 19.
		// The others have no known stored number: kept, or moved to a free code where they met one of these:
		// Important to 4 (the draft 1), Action and Document to 9 and 10 (ItemStatus' Sent 2 and Saved 3).
		Active = 0,
		Important = 4,
		Action = 9,
		Document = 10,
		Draft = 11,
		Frozen = 5,
		Cancelled = 19,
		Completed = 8,
		/// <summary>
		/// Closed and Completed share 8, so ToString may print either name, and a switch can hold
		/// only one case for them.
		/// </summary>
		Closed = 8,
		LibraryTemplateDraft = 1,
	}
}
