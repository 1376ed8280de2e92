/*
 * A solution with its name, icon, language and description, who created it and when, its access
 * rights and its stages.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class SolutionItem
	{
		public bool Active { get; set; }
		public long CreatedBy { get; set; }
		public DateTime? CreatedOn { get; set; }
		public string Description { get; set; }
		public string Icon { get; set; }
		public string Lang { get; set; }
		public string Name { get; set; }
		public List<SolutionRight> Rights { get; set; }
		public long SolutionID { get; set; }
		public List<StageItem> Stages { get; set; }
	}
}
