using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	// A template rule (Template.Rules): when its condition (Field, Operator, Values, dates) holds on the screens
	// in When (on the item, or its parent with ParentItem), it acts on AffectedField for AffectedUsers; RuleID is the
	// kind of rule (ConditionTypeEnum).
	public class Rule : ConditionBase
	{
		public long RuleID { get; set; }
		public List<string> When { get; set; }
		public string Field { get; set; }
		public string Operator { get; set; }
		public List<string> Values { get; set; }
		public DateTime? StartDate { get; set; }
		public DateTime? EndDate { get; set; }
		public int? Days { get; set; }
		public string AffectedField { get; set; }
		public List<string> AffectedUsers { get; set; }
		public string Extra { get; set; }
		public bool ParentItem { get; set; }
		public string TemplateID { get; set; }
	}
}
