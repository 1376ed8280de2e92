/*
 * Links a template, by id and name, to one attachment, also by id and name.
 */
namespace SelraNia.Shared.Web.Common.Entities
{
	public class DotTemplates
	{
		public long AttachID { get; set; }
		public string AttachName { get; set; }
		public long TemplateID { get; set; }
		public string TemplateName { get; set; }
	}
}
