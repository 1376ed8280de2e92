/*
 * Links a sub template to its template by their two ids.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class SubTemplateItem
	{
		public long SubTemplateID { get; set; }
		public long TemplateID { get; set; }
	}
}
