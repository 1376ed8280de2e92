/*
 * A table row counting items by state and priority: totals, closed, on time and late, split into
 * High, Meduim and Low, with late ones split again into new and in progress.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Tables
{
	public class DocsTableItem : TableItemBase
	{
		public int CloseHigh { get; set; }
		public int CloseItems { get; set; }
		public int CloseLow { get; set; }
		public int CloseMeduim { get; set; }
		/// <summary>
		/// CustomField is text and DocID a doc id, added to the ID and Name from TableItemBase.
		/// </summary>
		public string CustomField { get; set; }
		public long DocID { get; set; }
		public int High { get; set; }
		public int Items { get; set; }
		public int LateHighInProgress { get; set; }
		public int LateHighNew { get; set; }
		public int LateItems { get; set; }
		public int LateLowInProgress { get; set; }
		public int LateLowNew { get; set; }
		public int LateMeduimInProgress { get; set; }
		public int LateMeduimNew { get; set; }
		public int Low { get; set; }
		public int Meduim { get; set; }
		public int OnTimeHigh { get; set; }
		public int OnTimeItems { get; set; }
		public int OnTimeLow { get; set; }
		public int OnTimeMeduim { get; set; }
	}
}
