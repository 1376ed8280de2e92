/*
 * A principal's access right on a template, with a web flag that may be null.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class TemplateRightIsWeb
	{
		public int AccessRight { get; set; }
		public bool? IsWeb { get; set; }
		public long PrincipalID { get; set; }
		public long TemplateID { get; set; }
	}
}
