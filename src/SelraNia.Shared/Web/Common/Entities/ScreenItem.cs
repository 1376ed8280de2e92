/*
 * A dashboard screen: its type, relation and parent screens, fields taken from the same parent,
 * and start and end indexes kept as text.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ScreenItem
	{
		public string EndIndex { get; set; }
		public long ID { get; set; }
		public string Name { get; set; }
		public string ParentScreenIDs { get; set; }
		public int Relation { get; set; }
		public List<SameParentField> SameParentFields { get; set; }
		public string StartIndex { get; set; }
		public int Type { get; set; }
	}
}
