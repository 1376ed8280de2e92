/*
 * A serializable request for a new report: its name, owner, layout and column settings, the users
 * given regular or admin access, and whether it goes to favorites.
 */
using System;
using SelraNia.Common.ReportService;

namespace SelraNia.Common.Types
{
	/// <summary>A new report (ReportCommands.CreateReport).</summary>
	[Serializable]
	public class CreateReportStruct
	{
		public string Name { get; set; }
		public long OwnerID { get; set; }
		public LayoutType Layout { get; set; }
		public string Criterias { get; set; }
		public string Fields { get; set; }
		public string ResponseColumn { get; set; }
		public string StatusColumn { get; set; }
		public long[] RegularUsers { get; set; }
		public long[] AdminUsers { get; set; }
		public bool AddToFavorites { get; set; }
	}
}
