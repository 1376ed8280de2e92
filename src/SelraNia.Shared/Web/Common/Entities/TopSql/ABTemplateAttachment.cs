/*
 * Maps ABTemplateAttachments rows linking a TemplateID to an AttachID, keyed by that caller-set
 * pair.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABTemplateAttachments")]
	[PrimaryKey("TemplateID,AttachID", AutoIncrement = false)]
	public class ABTemplateAttachment
	{
		public long AttachID { get; set; }
		public long TemplateID { get; set; }
	}
}
