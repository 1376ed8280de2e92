/*
 * Plain holder of a field's summary: its id, name, owning TemplateID, int DataType, an active flag
 * and an optional IsPrivate.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class FieldItem
	{
		public int DataType { get; set; }
		public long ID { get; set; }
		public bool IsActive { get; set; }
		public bool? IsPrivate { get; set; }
		public string Name { get; set; }
		public long TemplateID { get; set; }
	}
}
