using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	public class CreateUserStruct
	{
		public string DateFormat { get; set; }
		public string[] Emails { get; set; }
		public string JobTitle { get; set; }
		public string Language { get; set; }
		public long LdapID { get; set; }
		public long Owner { get; set; }
		public long[] UserDelegates { get; set; }
		public string UserName { get; set; }
		public int UserType { get; set; }
	}
}
