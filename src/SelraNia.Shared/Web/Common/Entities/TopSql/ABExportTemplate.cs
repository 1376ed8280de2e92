/*
 * NPoco mapping of ABExportTemplates: ties an attachment, the caller-supplied key, to a view and
 * an interface name.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABExportTemplates")]
	[PrimaryKey("AttachID", AutoIncrement = false)]
	public class ABExportTemplate
	{
		public long AttachID { get; set; }
		public string Interface { get; set; }
		public long ViewID { get; set; }
	}
}
