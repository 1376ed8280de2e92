/*
 * A doc's id, subject and template, with its start and due dates, which here cannot be null.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Reports
{
	public class UserActivityDocData
	{
		public long DocID { get; set; }
		public DateTime DueDate { get; set; }
		public DateTime StartDate { get; set; }
		public string Subject { get; set; }
		public long TemplateID { get; set; }
	}
}
