/*
 * Holds only data: a principal's id and name with an integer AccessRight on a field, the codes
 * FieldAccessRights names.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class FieldRight
	{
		public int AccessRight { get; set; }
		public long FieldID { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
	}
}
