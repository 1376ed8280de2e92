/*
 * NPoco mapping of ABAttachments, keyed by the generated AttachID: one attachment of a document
 * with its binary data, hash, size, notes, attaching principal and delegate (both nullable), time
 * and TStamp.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABAttachments")]
	[PrimaryKey("AttachID")]
	public class ABAttachment
	{
		public long AttachID { get; set; }
		public int AttachType { get; set; }
		public long? AttachedBy { get; set; }
		public long? AttachedByDelegate { get; set; }
		public DateTime AttachedOn { get; set; }
		public byte[] BinaryData { get; set; }
		public string DisplayText { get; set; }
		public int DocID { get; set; }
		public long FieldId { get; set; }
		public byte[] Hash { get; set; }
		public string Name { get; set; }
		public string Notes { get; set; }
		public int Size { get; set; }
		public int TStamp { get; set; }
	}
}
