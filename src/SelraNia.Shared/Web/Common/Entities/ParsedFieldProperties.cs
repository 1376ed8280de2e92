using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	// A field's display properties as TemplateModal writes them back to PropertiesJSON: each value is taken over
	// as the field's Properties dictionary holds it (text or number), so the JSON keeps its form.
	public class ParsedFieldProperties
	{
		public object ElaborateJSON { get; set; }
		public object Height { get; set; }
		public object Hide { get; set; }
		public object History { get; set; }
		public object RangesJSON { get; set; }
		public object Width { get; set; }
	}
}
