/*
 * The current selection by id: delegate, solution, stage, statistic, team and view, plus the
 * module type and module key.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class Selected
	{
		public long DelegateID { get; set; }
		public Enums.ModuleTypeEnum ModuleEnum { get; set; }
		public int ModuleKey { get; set; }
		public long SolutionID { get; set; }
		public long StageID { get; set; }
		public long StatisticID { get; set; }
		public long TeamID { get; set; }
		public long ViewID { get; set; }
	}
}
