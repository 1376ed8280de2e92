using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class DispatcherSettings
	{
		public string AutoRefreshRate { get; set; }
		public string NumberOfButtons { get; set; }
		public DateTime? VerificationCountdownTime { get; set; }
	}
}
