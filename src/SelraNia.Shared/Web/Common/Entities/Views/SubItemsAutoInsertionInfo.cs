/*
 * Pairs template auto-insertion data with a document ID and a view ID.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class SubItemsAutoInsertionInfo
	{
		public Templates.AutoInsertionData AutoInsertionData { get; set; }
		public long DocID { get; set; }
		public long ViewID { get; set; }
	}
}
