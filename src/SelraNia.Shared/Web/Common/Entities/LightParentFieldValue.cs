/*
 * A parent's field value; unlike LightFieldValue, its FieldID is text, not a number.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class LightParentFieldValue
	{
		public string FieldID { get; set; }
		public string Key { get; set; }
		public string Value { get; set; }
	}
}
