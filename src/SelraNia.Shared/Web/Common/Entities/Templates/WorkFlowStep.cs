using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	// A step of a template's workflow: the field and the value that make it, and whether it is disabled.
	public class WorkFlowStep
	{
		public long FieldID { get; set; }
		public long ValueId { get; set; }
		public bool Disabled { get; set; }
		public List<long> templateIds { get; set; }
	}
}
