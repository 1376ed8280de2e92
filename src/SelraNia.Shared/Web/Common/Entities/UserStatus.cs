/*
 * Carries a document ID, a name and an integer status code.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class UserStatus
	{
		public long DocID { get; set; }
		public string Name { get; set; }
		public int Status { get; set; }
	}
}
