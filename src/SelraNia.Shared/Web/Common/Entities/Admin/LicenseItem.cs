/*
 * Holds one licence as data: its domains, add-ins, role counts and validity dates, plus sub
 * licences of the same shape, so one licence can nest others.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	public class LicenseItem
	{
		/// <summary>
		/// Every list starts empty rather than null, so readers can count or loop over them before
		/// anything fills them.
		/// </summary>
		public LicenseItem()
		{
			Addins = new List<NameValue>();
			Domains = new List<string>();
			EmailDomains = new List<string>();
			Roles = new List<Admin.RoleLicense>();
			SubLicenses = new List<Admin.LicenseItem>();
		}

		public List<NameValue> Addins { get; set; }
		public string DomainName { get; set; }
		public List<string> Domains { get; set; }
		public List<string> EmailDomains { get; set; }
		// Today within ValidFrom..ValidTill, both days counted (as ServerLicense.CheckLicensePeriod checks it); false while unset.
		public bool IsPeriodValid { get { return ValidFrom != default(DateTime) && DateTime.Today >= ValidFrom && DateTime.Today <= ValidTill; } }
		public bool IsSubDomain { get; set; }
		public bool IsValid { get; set; }
		public List<Admin.RoleLicense> Roles { get; set; }
		public long SubDomainID { get; set; }
		public List<Admin.LicenseItem> SubLicenses { get; set; }
		public DateTime ValidFrom { get; set; }
		public DateTime ValidTill { get; set; }
	}
}
