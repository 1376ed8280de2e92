using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	/// <summary>
	/// Each value may be null, so read it through HasValue or ?? before use.
	/// </summary>
	public class DispatcherSettings
	{
		// ints, as SaveSettings passes them to DashSaveDispatcherSettings (DbType.Int32) and ABDispatcherSettings gives them back
		public int? AutoRefreshRate { get; set; }
		public int? NumberOfButtons { get; set; }
		public int? VerificationCountdownTime { get; set; }
	}
}
