/*
 * A view filter condition built on ConditionBase: a field, an operator and values, a date window
 * of start, end or days, a template id as text, and a parent-item flag.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class Condition : Views.ConditionBase
	{
		public int? Days { get; set; }
		public DateTime? EndDate { get; set; }
		public string Field { get; set; }
		public string Operator { get; set; }
		public bool ParentItem { get; set; }
		public DateTime? StartDate { get; set; }
		public string TemplateID { get; set; }
		public string Type { get; set; }
		public List<string> Values { get; set; }
	}
}
