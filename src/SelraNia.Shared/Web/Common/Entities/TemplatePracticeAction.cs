/*
 * One action of a practice: its id, type code and parameter list.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class TemplatePracticeAction
	{
		public long ActionID { get; set; }
		public List<TemplatePracticeActionParameter> Parameters { get; set; }
		public int Type { get; set; }
	}
}
