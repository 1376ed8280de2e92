/*
 * A template with its doc type, active flag, fields and sub template ids; both lists start empty,
 * so callers can add to them at once.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class TemplateItem
	{
		public TemplateItem()
		{
			FieldItems = new List<FieldItem>();
			SubTemplateIDs = new List<long>();
		}

		public int DocType { get; set; }
		public List<FieldItem> FieldItems { get; set; }
		public long ID { get; set; }
		public bool IsActive { get; set; }
		public string Name { get; set; }
		public List<long> SubTemplateIDs { get; set; }
	}
}
