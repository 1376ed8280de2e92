/*
 * Holds only data: a principal's right on one item, with integer AccessRight, Status and Extract
 * codes and the principal's first and all e-mails.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class ItemDocRight
	{
		public int AccessRight { get; set; }
		public string AllEmails { get; set; }
		public long DocID { get; set; }
		public int Extract { get; set; }
		public string FirstEmail { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
		public int Status { get; set; }
	}
}
