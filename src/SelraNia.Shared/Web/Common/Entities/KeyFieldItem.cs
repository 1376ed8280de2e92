using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	// A doc found by a key field's value, with its custom fields' values by field id (filled after the fetch).
	public class KeyFieldItem
	{
		public KeyFieldItem()
		{
			CustomFields = new Dictionary<string, string>();
		}

		public Dictionary<string, string> CustomFields { get; set; }
		public long DocID { get; set; }
	}
}
