/*
 * A user's row: total, closed, on-time and late item counts, added to TableItemBase.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Tables
{
	public class UsersTableItem : TableItemBase
	{
		public int CloseItems { get; set; }
		public int Items { get; set; }
		public int LateItems { get; set; }
		public int OnTimeItems { get; set; }
		public long UserID { get; set; }
	}
}
