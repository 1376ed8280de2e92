/*
 * Settings the admin console receives as one object: license flags, a default client type and
 * role, label texts by key, module lists per id, the current principal, the monitoring flag, and
 * the role and subdomain lists.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	public class AdminConfig
	{
		public List<string> ADDataColumns { get; set; }
		public bool AllowNonTypeItems { get; set; }
		public int DefaultClientType { get; set; }
		public string DefaultRole { get; set; }
		public bool IsLicenseExternalForms { get; set; }
		public bool IsLicenseValid { get; set; }
		public Dictionary<string,string> Labels { get; set; }
		public Dictionary<long,List<Enums.ModuleTypeEnum>> Modules { get; set; }
		public bool MonitorUserActivity { get; set; }
		public PrincipalItem Principal { get; set; }
		public List<IDNameItem> Roles { get; set; }
		public List<IDNameItem> SubDomains { get; set; }
	}
}
