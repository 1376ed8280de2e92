using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	public class RoleLicense
	{
		public long AvailableCount { get; set; }
		public int ExistingCount { get; set; }
		public long ID { get; set; }
		public int LicenseCount { get; set; }
		public string Name { get; set; }
	}
}
