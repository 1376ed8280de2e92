/*
 * Holds only data: a field's key and value text on one item, with a principal id.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class RawFieldKeyValue
	{
		public long DocID { get; set; }
		public long FieldID { get; set; }
		public string Key { get; set; }
		public long PrincipalID { get; set; }
		public string Value { get; set; }
	}
}
