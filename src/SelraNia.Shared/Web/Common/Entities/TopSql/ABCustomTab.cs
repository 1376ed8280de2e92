/*
 * NPoco mapping of ABCustomTabs: a named, ordered tab of a template in one language, tied to a
 * system tab, which can be inactive; TabID is the generated key.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABCustomTabs")]
	[PrimaryKey("TabID")]
	public class ABCustomTab
	{
		public bool Active { get; set; }
		public string Lang { get; set; }
		public string Name { get; set; }
		public int SortOrder { get; set; }
		public long SystemTabID { get; set; }
		public int TabID { get; set; }
		public long TemplateID { get; set; }
	}
}
