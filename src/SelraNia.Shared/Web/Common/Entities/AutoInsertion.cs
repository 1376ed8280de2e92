/*
 * Pairs a template id with whether auto insertion is allowed, a status code and the insertion
 * data.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class AutoInsertion
	{
		public bool Allowed { get; set; }
		public Templates.AutoInsertionData AutoInsertionData { get; set; }
		public int Status { get; set; }
		public long TemplateID { get; set; }
	}
}
