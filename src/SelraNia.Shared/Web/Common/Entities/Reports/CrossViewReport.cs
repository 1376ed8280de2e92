/*
 * A report that joins several views: their ids, the connecting field ids, where the parent and
 * child columns go, and its url.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Reports
{
	public class CrossViewReport
	{
		public int ChildColumnPosition { get; set; }
		public List<long> ConnectingFieldIDs { get; set; }
		public long ID { get; set; }
		public string Name { get; set; }
		public bool OnlyOriginal { get; set; }
		public int ParentColumnPosition { get; set; }
		public string Url { get; set; }
		public List<long> ViewIDs { get; set; }
	}
}
