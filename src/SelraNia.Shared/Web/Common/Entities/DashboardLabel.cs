/*
 * One label text per key and language, stored in ABDashboardLabels with both keys forming a
 * primary key that isn't generated.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities
{
	[TableName("ABDashboardLabels")]
	[PrimaryKey("LabelKey,LangKey", AutoIncrement = false)]
	public class DashboardLabel
	{
		public string LabelKey { get; set; }
		public string LangKey { get; set; }
		public string Value { get; set; }
	}
}
