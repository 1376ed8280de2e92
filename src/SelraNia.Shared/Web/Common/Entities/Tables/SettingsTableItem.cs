/*
 * A field chosen for a table: its id and name, and an int template id.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Tables
{
	public class SettingsTableItem
	{
		public long FieldID { get; set; }
		public string FieldName { get; set; }
		public int TemplateID { get; set; }
	}
}
