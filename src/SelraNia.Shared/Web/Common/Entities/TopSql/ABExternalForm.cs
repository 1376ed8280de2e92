/*
 * NPoco mapping keyed by the generated FormID: an external form on a template, with name,
 * description, language, date format, colour, field and editor-field text, optional header and
 * footer ids, and an active flag.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[PrimaryKey("FormID")]
	public class ABExternalForm
	{
		public bool Active { get; set; }
		public string BackgroundColor { get; set; }
		public long CreatedBy { get; set; }
		public string DateFormat { get; set; }
		public string Description { get; set; }
		public string EditorField { get; set; }
		public string Fields { get; set; }
		public long? FooterID { get; set; }
		public long FormID { get; set; }
		public long? HeaderID { get; set; }
		public string Language { get; set; }
		public string Name { get; set; }
		public long TemplateID { get; set; }
	}
}
