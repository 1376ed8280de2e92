/*
 * A flat record of a field value on a parent item: the item, the field (its id held as text), the
 * data type, the stored key and value, and the principal it belongs to.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class ParentFieldValue
	{
		public int DataType { get; set; }
		public long DocID { get; set; }
		public string FieldID { get; set; }
		public string Key { get; set; }
		public string Name { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
		public string Value { get; set; }
	}
}
