using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class TemplateFieldsCollection
	{
		public int Count { get; set; }
	}
}
