/*
 * Holds only data: a list of WorkFlowStep and two long ids, WfField and SubItemsFrom.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class WorkFlowEngine
	{
		public List<WorkFlowStep> Steps { get; set; }
		public long SubItemsFrom { get; set; }
		public long WfField { get; set; }
	}
}
