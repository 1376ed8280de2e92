using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class KeyFieldItem
	{
		public List<object> CustomFields { get; set; }
		public long DocID { get; set; }
	}
}
