/*
 * A single field usage, Hidden, which takes the default code 0.
 */
namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum TemplateFieldUsageEnum
	{
		Hidden,
	}
}
