/*
 * A principal's access right on a doc as an int (1 sender, 2 TO, as in AccessRightEnum), with the
 * principal's name, image URL, first email and all emails.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class DocRightItem
	{
		public int AccessRight { get; set; }
		public string AllEmails { get; set; }
		public long DocID { get; set; }
		public string FirstEmail { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalImageUrl { get; set; }
		public string PrincipalName { get; set; }
	}
}
