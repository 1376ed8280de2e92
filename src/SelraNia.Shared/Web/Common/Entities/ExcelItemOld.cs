/*
 * An item flattened for a spreadsheet row. The sender, recipients and CC are held as display text,
 * with their ids in separate strings. Custom fields are a string-to-string map beside the typed
 * field values. The row also holds the item's dates, status, priority, type, template and folder.
 * The two reminder dates aren't nullable, so a row with no reminder set holds DateTime.MinValue.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ExcelItemOld
	{
		public string AppearsIn { get; set; }
		public string CC { get; set; }
		public string CCIds { get; set; }
		public string CreatedBy { get; set; }
		public DateTime? CreatedOn { get; set; }
		public Dictionary<string,string> CustomFields { get; set; }
		public string Description { get; set; }
		public long DocID { get; set; }
		public int DocType { get; set; }
		public DateTime? DueDate { get; set; }
		public List<Templates.FieldValue> FieldsValues { get; set; }
		public long FolderID { get; set; }
		public string From { get; set; }
		public string FromDelegate { get; set; }
		public string FromIds { get; set; }
		public DateTime? ModifiedOn { get; set; }
		public DateTime? OriginalDueDate { get; set; }
		public int Priority { get; set; }
		public DateTime? PublishedDate { get; set; }
		public string Reference { get; set; }
		public DateTime ReminderAll { get; set; }
		public DateTime ReminderMe { get; set; }
		public DateTime? StartDate { get; set; }
		public int Status { get; set; }
		public DateTime? StatusDate { get; set; }
		public string Subject { get; set; }
		public string TO { get; set; }
		public string TOIds { get; set; }
		public long TemplateID { get; set; }
	}
}
