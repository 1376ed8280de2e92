/*
 * A document ID with an optional scheduled date and time.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class ViewScheduledToData
	{
		public long DocID { get; set; }
		public DateTime? ScheduledTo { get; set; }
	}
}
