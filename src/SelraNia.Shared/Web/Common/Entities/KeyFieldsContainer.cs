/*
 * Holds the found key-field docs and the key fields; both lists start null.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class KeyFieldsContainer
	{
		public List<KeyFieldItem> Items { get; set; }
		public List<KeyField> KeyFields { get; set; }
	}
}
