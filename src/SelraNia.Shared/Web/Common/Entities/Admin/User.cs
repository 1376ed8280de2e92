/*
 * Builds a user to save from either an admin console principal or a directory import struct. Both
 * constructors first chain through the default one, which starts an empty email list and the -1
 * sub domain. AddEmail is how both constructors fill Emails: it skips blank addresses and any
 * already present in another letter case.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	public class User
	{
		public User()
		{
			Emails = new List<EmailItem>();
			// -1 is "no sub domain" to every caller (GetPrincipalIDs, SaveAdObjectsHandler.CreateUsers, NULLIF(@3, -1))
			SubDomainID = -1;
		}

		// A principal of the admin console as a user to save.
		public User(FullPrincipal principal)
			: this()
		{
			PrincipalID = principal.PrincipalID;
			UserName = principal.UserName;
			LoginName = principal.LoginName;
			DisplayName = principal.PrincipalName;
			Department = principal.Department;
			JobTitle = principal.JobTitle;
			Role = principal.Role;
			// Replaces the -1 from the default constructor with the principal's own sub domain.
			SubDomainID = principal.SubDomainID;
			IsDisabled = principal.IsDisabled;
			IsGroup = principal.IsGroup;
			IsNT = principal.IsNT;
			if (principal.Emails != null)
			{
				foreach (string email in principal.Emails)
				{
					AddEmail(email);
				}
			}
			// The single Email is tried only when the list added nothing, for example when it held
			// only whitespace; AddEmail still drops it if it is blank too.
			if (Emails.Count == 0)
			{
				AddEmail(principal.Email);
			}
		}

		// A user as the directory import describes it.
		public User(SelraNia.Common.Types.CreateUserStruct user)
			: this()
		{
			UserName = user.UserName;
			// LoginName is copied from UserName as well, so both start out equal.
			LoginName = user.UserName;
			JobTitle = user.JobTitle;
			Type = (int)user.UserType;
			if (user.Emails != null)
			{
				foreach (string email in user.Emails)
				{
					AddEmail(email);
				}
			}
		}

		public SelraNia.Common.Types.ClientType ClientType { get; set; }
		public string Department { get; set; }
		public string DisplayName { get; set; }
		public string DomainName { get; set; }
		public List<EmailItem> Emails { get; set; }
		public Enums.ErrorEnum ErrorEnum { get; set; }
		public bool IsDisabled { get; set; }
		public bool IsExternal { get; set; }
		public bool IsGroup { get; set; }
		public bool IsNT { get; set; }
		public string JobTitle { get; set; }
		public string LoginName { get; set; }
		public List<Admin.User> Members { get; set; }
		public string Password { get; set; }
		public long PrincipalID { get; set; }
		public string Role { get; set; }
		public long SubDomainID { get; set; }
		public string SubDomains { get; set; }
		public int Type { get; set; }
		public string UserName { get; set; }

		public void AddEmail(string email)
		{
			if (string.IsNullOrWhiteSpace(email))
			{
				return;
			}
			// Emails has a public setter, so it can be null here even though every constructor
			// sets it.
			if (Emails == null)
			{
				Emails = new List<EmailItem>();
			}
			// Comparing without case means "Ab" followed by "AB" stores only one entry, and that
			// entry keeps the first spelling.
			if (!Emails.Exists(e => string.Equals(e.Email, email, StringComparison.OrdinalIgnoreCase)))
			{
				Emails.Add(new EmailItem(email));
			}
		}
	}
}
