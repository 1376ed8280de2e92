namespace SelraNia.Shared.Web.Common.Entities
{
	// An item's status as the int ItemBase.Status holds and the code compares it with.
	// The numbers are this code's own: nothing in the callers or the SQL here fixes them.
	public static class ItemStatus
	{
		public const int ActionRequired = 0;
		public const int Active = 1;
		public const int Archived = 2;
		public const int Assigned = 3;
		public const int Completed = 4;
		public const int Draft = 5;
		public const int InProgress = 6;
		public const int InitializingDraft = 7;
		public const int New = 8;
		public const int Saved = 9;
		public const int Sent = 10;
		public const int TemplateActiveUpdate = 11;
	}
}
