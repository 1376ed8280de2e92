/*
 * Maps ABTemplateExistingSubTypes rows linking a TemplateID to an ExistingTemplateID, along with
 * table and view ids; no primary key attribute is declared.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABTemplateExistingSubTypes")]
	public class ABTemplateExistingSubType
	{
		public string Duplicate { get; set; }
		public long ExistingTemplateID { get; set; }
		public long TableID { get; set; }
		public long TemplateID { get; set; }
		public long ViewID { get; set; }
	}
}
