/*
 * One principal's row for a doc: a status code, the work duration as text, and the performing
 * delegate by id and name.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class DocPrincipalsViewData
	{
		public string ActualWorkDuration { get; set; }
		public long DocID { get; set; }
		public long PerformingDelegateID { get; set; }
		public string PerformingDelegateName { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
		public int UserStatus { get; set; }
	}
}
