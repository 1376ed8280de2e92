using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	public class EmailItem
	{
		public string Email { get; set; }
	}
}
