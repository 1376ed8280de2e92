namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum DocType
	{
		Doc,
		Presentation,
		Request,
		Task,
		Timesheet,
	}
}
