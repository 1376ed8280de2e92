/*
 * Bundles a template ID, document IDs, field values, optional start and due dates, and TO and CC
 * texts.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class AddSubItemsInfo
	{
		public string CCField { get; set; }
		public List<long> DocIDs { get; set; }
		public DateTime? DueDate { get; set; }
		public List<Templates.FieldValue> FieldValues { get; set; }
		public DateTime? StartDate { get; set; }
		public string TOField { get; set; }
		public long TemplateID { get; set; }
	}
}
