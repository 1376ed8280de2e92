/*
 * Names a view ID with a single document ID and a list of them.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class BindViewInfo
	{
		public long DocID { get; set; }
		public List<long> DocIDs { get; set; }
		public long ViewID { get; set; }
	}
}
