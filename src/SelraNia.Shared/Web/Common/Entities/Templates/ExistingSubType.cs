/*
 * Holds only data: an existing template id, a table id and name, a view id and a string Duplicate.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class ExistingSubType
	{
		public string Duplicate { get; set; }
		public long ExistingTemplateID { get; set; }
		public long TableID { get; set; }
		public string TableName { get; set; }
		public long ViewID { get; set; }
	}
}
