/*
 * A parent item in light form, with its field values in Fields keyed by text.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class LightParentItem
	{
		public long DocID { get; set; }
		public int DocType { get; set; }
		public Dictionary<string,LightParentFieldValue> Fields { get; set; }
		public long TemplateID { get; set; }
	}
}
