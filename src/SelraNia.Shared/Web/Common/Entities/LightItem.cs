/*
 * A reduced item record: ids, subject, reference, dates, status and priority codes, recipients by
 * id, field values, parent items and nested sub items.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class LightItem
	{
		public string AppearsIn { get; set; }
		public List<Attachment> Attachments { get; set; }
		public List<long> CCIDs { get; set; }
		public int ChartType { get; set; }
		public long CreatedByDelegateID { get; set; }
		/// <summary>
		/// Dates are nullable, so an unset date stays null rather than DateTime.MinValue.
		/// </summary>
		public DateTime? CreatedOn { get; set; }
		public string Description { get; set; }
		public long DocID { get; set; }
		public int DocType { get; set; }
		public DateTime? DueDate { get; set; }
		public DateTime? EndDate { get; set; }
		public List<LightFieldValue> FieldsValues { get; set; }
		public long FromID { get; set; }
		public bool IsRead { get; set; }
		public int ItemStatus { get; set; }
		public DateTime? ModifiedOn { get; set; }
		public int OnTimeStatus { get; set; }
		public DateTime? OriginalDueDate { get; set; }
		public List<LightParentItem> ParentItems { get; set; }
		public int Priority { get; set; }
		/// <summary>
		/// Free properties by name; no list or dictionary here is created by a constructor, so each
		/// one starts null.
		/// </summary>
		public Dictionary<string,string> Properties { get; set; }
		public DateTime? PublishedDate { get; set; }
		public string Reference { get; set; }
		public DateTime? StartDate { get; set; }
		public int Status { get; set; }
		/// <summary>
		/// SubItems holds LightItem again, so items can nest into a tree of any depth.
		/// </summary>
		public List<LightItem> SubItems { get; set; }
		public string Subject { get; set; }
		public List<long> TOIDs { get; set; }
		public long TemplateID { get; set; }
	}
}
