/*
 * One feature usage record: who used the feature and where, when, which feature, data and details
 * texts, and the client and server versions.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class FeatureUsageItem
	{
		public string ClientVersion { get; set; }
		public string Data { get; set; }
		public string Department { get; set; }
		public string Details { get; set; }
		public string FeatureCodeDesc { get; set; }
		public string PrincipalName { get; set; }
		public string ServerVersion { get; set; }
		public string SubDomains { get; set; }
		public DateTime UsageDate { get; set; }
	}
}
