using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	public class RoleLicense
	{
		public RoleLicense()
		{
		}

		// The licence line of a role: its id and name; the counts are filled from the licence.
		public RoleLicense(IDNameItem role)
		{
			ID = role.ID;
			Name = role.Name;
		}

		public long AvailableCount { get; set; }
		public long ExistingCount { get; set; }
		public long ID { get; set; }
		public long LicenseCount { get; set; }
		public string Name { get; set; }
	}
}
