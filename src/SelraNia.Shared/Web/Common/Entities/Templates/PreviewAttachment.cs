/*
 * A TemplateAttachment with one more string, Interface.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class PreviewAttachment : TemplateAttachment
	{
		public string Interface { get; set; }
	}
}
