namespace SelraNia.Shared.Web.Common.Entities
{
	public enum ItemStatus
	{
		ActionRequired,
		Active,
		Archived,
		Assigned,
		Completed,
		Draft,
		InProgress,
		InitializingDraft,
		New,
		Saved,
		Sent,
		TemplateActiveUpdate,
	}
}
