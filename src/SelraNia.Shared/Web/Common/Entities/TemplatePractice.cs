/*
 * A named practice of a template, with its type code, HTML and a list of actions.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class TemplatePractice
	{
		public List<TemplatePracticeAction> Actions { get; set; }
		public string Html { get; set; }
		public string Name { get; set; }
		public long PracticeID { get; set; }
		public int Type { get; set; }
	}
}
