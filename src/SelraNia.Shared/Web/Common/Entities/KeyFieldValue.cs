/*
 * One stored value of a field on a doc, with its data type code.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class KeyFieldValue
	{
		public int DataType { get; set; }
		public long DocID { get; set; }
		public long FieldID { get; set; }
		public string Value { get; set; }
	}
}
