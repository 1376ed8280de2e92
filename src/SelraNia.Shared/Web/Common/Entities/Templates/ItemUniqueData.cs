using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class ItemUniqueData
	{
		public string CreatedBy { get; set; }
		public string CreatedByDelegate { get; set; }
		public long CreatedByDelegateID { get; set; }
		public long CreatedByID { get; set; }
		public long DocID { get; set; }
		public string From { get; set; }
		public long FromID { get; set; }
		// The same From principal under the names some queries select it by (From_PrincipalID AS FromPrincipalID, From_PrincipalName AS FromName).
		public string FromName { get { return From; } set { From = value; } }
		public long FromPrincipalID { get { return FromID; } set { FromID = value; } }
		public int TemplateID { get; set; }
		public string TemplateName { get; set; }
		public string UniqueValue { get; set; }
	}
}
