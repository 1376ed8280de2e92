using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	// ABTemplateRights holds TemplateID, PrincipalID, AccessRight (SaveTemplate's insert); the others are read only, never written.
	public class TemplateRight : TopSql.ABTemplateRight
	{
		[ResultColumn]
		public bool IsNew { get; set; }
		[ResultColumn]
		public string PrincipalName { get; set; }
	}
}
