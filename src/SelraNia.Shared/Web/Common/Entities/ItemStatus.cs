namespace SelraNia.Shared.Web.Common.Entities
{
	// An item's status as the int ItemBase.Status holds and the code compares it with.
	// One code per status with ItemStatusEnum, the same field: the stored drafts 1 and 11 and StatusEnum's Completed 8;
	// Active 0 as ItemStatusEnum. The others have no known stored number: kept, or moved to a free code where they met one of these.
	public static class ItemStatus
	{
		/// <summary>
		/// The codes 14 to 18 share no number with ItemStatusEnum. A new code must also avoid its
		/// 4, 5, 9, 10 and 19.
		/// </summary>
		public const int ActionRequired = 14;
		public const int Active = 0;
		public const int Archived = 15;
		public const int Assigned = 16;
		/// <summary>
		/// This is the same number as ItemStatusEnum's Completed and Closed.
		/// </summary>
		public const int Completed = 8;
		public const int Draft = 11;
		public const int InProgress = 6;
		public const int InitializingDraft = 1;
		public const int New = 17;
		// Saved and Sent above 0 (WebModal.cs:78, ServerWebModal.cs:120), Sent under Saved under InProgress (WebModal.cs:416).
		public const int Saved = 3;
		public const int Sent = 2;
		public const int TemplateActiveUpdate = 18;
	}
}
