/*
 * Settings of an action, each part optional: description, duration, template id, field values and
 * a fixed-action flag.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ActionData
	{
		public string Description { get; set; }
		public int? Duration { get; set; }
		public List<Templates.FieldValue> FieldsValues { get; set; }
		public long? TemplateID { get; set; }
		public bool? UseFixedAction { get; set; }
	}
}
