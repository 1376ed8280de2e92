/*
 * Access a principal has to a template: none (0) or write (1).
 */
namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public enum TemplateAccessRight
	{
		Prohibited,
		Write,
	}
}
