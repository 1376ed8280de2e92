/*
 * A principal as the admin console handles it: name, email, department and role, account kind
 * flags such as group, external, virtual and disabled, and lists of delegates, managers, groups
 * and members. SaveDelegates hands the whole object to the admin console's users logic.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	public class FullPrincipal
	{
		/// <summary>
		/// Every list starts empty rather than null, so callers can add to it and serializers write
		/// an empty list for each relation.
		/// </summary>
		public FullPrincipal()
		{
			DelegatesOf = new List<DelegateItem>();
			Emails = new List<string>();
			Groups = new List<Members>();
			ManagersOf = new List<DelegateItem>();
			Members = new List<Members>();
			MyDelegates = new List<DelegateItem>();
			MyManagers = new List<DelegateItem>();
		}

		public List<DelegateItem> DelegatesOf { get; set; }
		public string Department { get; set; }
		public string Email { get; set; }
		public List<string> Emails { get; set; }
		public List<Members> Groups { get; set; }
		public bool IsDisabled { get; set; }
		public bool IsExternal { get; set; }
		public bool IsGroup { get; set; }
		public bool IsNT { get; set; }
		public bool IsVirtual { get; set; }
		public bool IsWeb { get; set; }
		public string JobTitle { get; set; }
		public string Lang { get; set; }
		public string LoginName { get; set; }
		public List<DelegateItem> ManagersOf { get; set; }
		public List<Members> Members { get; set; }
		public List<DelegateItem> MyDelegates { get; set; }
		public List<DelegateItem> MyManagers { get; set; }
		public long PrincipalID { get; set; }
		public string PrincipalName { get; set; }
		public string Role { get; set; }
		public long SubDomainID { get; set; }
		public string UserName { get; set; }

		// Saves the principal's delegates (MyDelegates) through the admin console's users logic.
		public void SaveDelegates(bool recalculateSecurity)
		{
			// The flag is passed through unchanged; what it triggers is decided inside UsersLogic.
			SelraNia.Server.AdminConsole.AdminModal.UsersLogic.SaveDelegates(this, recalculateSecurity);
		}
	}
}
