/*
 * Maps ABNotificationAttachments rows keyed by the TemplateID and AttachID pair; both key values
 * must be set before insert, since neither is generated.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABNotificationAttachments")]
	[PrimaryKey("TemplateID,AttachID", AutoIncrement = false)]
	public class ABNotificationAttachment
	{
		public long AttachID { get; set; }
		public int DocType { get; set; }
		public string Interface { get; set; }
		public long TemplateID { get; set; }
	}
}
