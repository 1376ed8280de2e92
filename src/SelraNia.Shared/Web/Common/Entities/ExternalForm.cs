/*
 * An external form's settings: the template it fills, the field names it shows, header and footer
 * as id-name pairs, its look and language, an editor field, a link and an active flag.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ExternalForm
	{
		public bool Active { get; set; }
		public string BackgroundColor { get; set; }
		public IDNameItem CreateBy { get; set; }
		public string DateFormat { get; set; }
		public string Description { get; set; }
		public string EditorField { get; set; }
		public List<string> Fields { get; set; }
		public IDNameItem Footer { get; set; }
		public long FormID { get; set; }
		public IDNameItem Header { get; set; }
		public string Language { get; set; }
		public string Link { get; set; }
		public string Name { get; set; }
		public long TemplateID { get; set; }
	}
}
