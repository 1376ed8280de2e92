namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	// Whether a template's due dates carry a time of day.
	public enum TemplateDurationEnum
	{
		Date,
		DateTime,
	}
}
