/*
 * Builds a flat record of one directory account or group from either an LDAP SearchResult or a
 * DirectoryEntry, then converts it into the admin User entity. Each attribute reader comes in a
 * pair, one per source type, with matching logic. The SearchResult constructor fills the most
 * fields; the obsolete DirectoryEntry constructor also reads the NetBIOS domain but leaves the
 * membership paths empty. Neither constructor sets the resolved Manager, Employees, MemberOf or
 * numeric ID fields, so they keep their defaults until other code assigns them. Two switches read
 * from UsersLogic control proxy-address collection and a custom override of the disabled state.
 */
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace SelraNia.Server.Utilities.DirectoryTools
{
	public class DirectoryObject : IDirectoryObject
	{
		/// <summary>
		/// Bit 0x2 of userAccountControl marks a disabled account; for example, 514 (512 | 2) is
		/// disabled and 512 is not.
		/// </summary>
		private const int ADS_UF_ACCOUNTDISABLE = 2;

		public string Path { get; set; }

		public string AccountName { get; set; }

		public string DomainName { get; set; }

		public string LoginName { get; set; }

		public string DisplayName { get; set; }

		public string Title { get; set; }

		public string Department { get; set; }

		public string EmailAddress { get; set; }

		public IList<string> SmtpAddresses { get; set; }

		public bool IsGroup { get; set; }

		public bool Enabled { get; set; }

		public string ManagerStr { get; set; }

		/// <summary>
		/// Raw manager-side values read from the Employees attribute, duplicates removed; the
		/// matching object and ID lists below are not filled from them here.
		/// </summary>
		public List<string> EmployeesStr { get; set; } = new List<string>();

		public DirectoryObject Manager { get; set; }

		public List<DirectoryObject> Employees { get; set; } = new List<DirectoryObject>();

		public List<long> EmployeesIDs { get; set; } = new List<long>();

		public long ManagerID { get; set; }

		public List<string> DelegatesStr { get; set; } = new List<string>();

		public long SubDomainsID { get; set; }

		public string SubDomains { get; set; }

		/// <summary>
		/// For LDAP Path as returned in member
		/// </summary>
		public List<string> MembersOfPaths { get; set; } = new List<string>();

		public List<DirectoryObject> Members { get; set; } = new List<DirectoryObject>();

		public List<DirectoryObject> MemberOf { get; set; } = new List<DirectoryObject>();

		/// <summary>
		/// No code here sets this flag, so it stays false until assigned from outside.
		/// </summary>
		public bool IsManagerAndEmployeesResolved { get; set; }

		/// <summary>
		/// JSON object text built by GetAdditionalProperties, keyed by the configured names.
		/// </summary>
		public string AdProperties { get; set; }

		#region Constructors

		/// <summary>
		/// Both reading constructors chain here, so every list property is non-null before any
		/// attribute is read.
		/// </summary>
		public DirectoryObject()
		{
			ManagerID = 0;
			EmployeesIDs = new List<long>();
			Employees = new List<DirectoryObject>();
			EmployeesStr = new List<string>();
			DelegatesStr = new List<string>();
		}

		public DirectoryObject(SearchResult entry) : this()
		{
			DirectoryEntry ent = entry.GetDirectoryEntry();

			Path = entry.Path.Replace("LDAP://", "").Replace("GC://", "");
			AccountName = GetProperty(entry, PropertyNames.AccountName);
			string domain = entry.Path.Split(new char[] { ',', '/' }, StringSplitOptions.RemoveEmptyEntries).ToList().FirstOrDefault(r => r.IndexOf("DC=") == 0);
			// DomainName has not been assigned yet in this constructor, so a path with no DC=
			// component falls back to the process user's domain; otherwise "DC=corp" yields "corp"
			// and LoginName becomes "corp\ann".
			domain = String.IsNullOrEmpty(domain) ? (String.IsNullOrEmpty(DomainName) ? Environment.UserDomainName : DomainName) : domain.Replace("DC=", "");
			LoginName = string.Format("{0}\\{1}", domain, AccountName);
			DisplayName = GetProperty(entry, PropertyNames.DisplayName);
			if (String.IsNullOrEmpty(DisplayName))
			{
				DisplayName = AccountName;
			}
			Title = GetProperty(entry, PropertyNames.Title);
			Department = GetProperty(entry, PropertyNames.Department);
			EmailAddress = GetProperty(entry, PropertyNames.Mail);
			SmtpAddresses = GetSmtpAddresses(entry);
			// GetProperty returns an empty string when objectCategory is missing, which gives
			// false here.
			IsGroup = GetProperty(entry, PropertyNames.ObjectCategory).StartsWith("CN=Group");
			Enabled = !IsEntryDisabled(entry);
			ManagerStr = GetProperty(entry, PropertyNames.Manager);
			EmployeesStr = GetProperties(entry, PropertyNames.Employees);
			Members = new List<DirectoryObject>();
			MemberOf = new List<DirectoryObject>();
			// When memberOf is empty, the entry's "member" attribute is used instead, so for a
			// group this list can hold the distinguished names of its members rather than of its
			// parent groups.
			MembersOfPaths = GetProperties(entry, PropertyNames.MemberOf);
			if (MembersOfPaths.Count == 0 && ent != null)
			{
				MembersOfPaths = GetDirectoryEntryMembers(ent);
			}

			SelraNia.Common.Logging.Log.ServerLog.Debug("Group MembersOfPaths for login: " + LoginName + ", MembersOfPaths:" + string.Join(",", MembersOfPaths));
			SubDomains = GetProperty(entry, PropertyNames.SubDomains);
			DelegatesStr = GetDelegates(entry);
			// The lambda binds to the SearchResult overload of GetProperty, letting the generic
			// helper read from this source type.
			AdProperties = GetAdditionalProperties(entry, (sr, value) => GetProperty(sr, value));
		}

		/// <summary>
		/// Returns the distinct string forms of the "member" attribute in their original order, or
		/// an empty list when the attribute is absent or empty.
		/// </summary>
		private List<string> GetDirectoryEntryMembers(DirectoryEntry directoryEntry)
		{
			List<string> result = new List<string>();
			PropertyValueCollection pr = directoryEntry.Properties["member"];
			if (pr == null || pr.Count == 0)
			{
				return result;
			}
			foreach (var item in pr)
			{
				if (!result.Contains(item.ToString()))
				{
					result.Add(item.ToString());
				}
			}
			return result;
		}

		/// <summary>
		/// Fills IsGroup from the schema class name and reads the domain through NetBiosNames;
		/// MembersOfPaths and MemberOf stay as the empty lists set by their initializers.
		/// </summary>
		[Obsolete]
		public DirectoryObject(DirectoryEntry entry)
			: this()
		{
			AccountName = GetProperty(entry, PropertyNames.AccountName);
			DomainName = NetBiosNames.ReadDomainName(entry.Path);
			LoginName = string.Format("{0}\\{1}", String.IsNullOrEmpty(DomainName) ? Environment.UserDomainName : DomainName, AccountName);
			DisplayName = GetProperty(entry, PropertyNames.DisplayName);
			if (String.IsNullOrEmpty(DisplayName))
			{
				DisplayName = AccountName;
			}
			Title = GetProperty(entry, PropertyNames.Title);
			Department = GetProperty(entry, PropertyNames.Department);
			EmailAddress = GetProperty(entry, PropertyNames.Mail);
			SmtpAddresses = GetSmtpAddresses(entry);
			IsGroup = entry.SchemaClassName.Equals("group");
			Enabled = !IsEntryDisabled(entry);
			ManagerStr = GetProperty(entry, PropertyNames.Manager);
			EmployeesStr = GetEmployees(entry);
			Members = new List<DirectoryObject>();
			SubDomains = GetProperty(entry, PropertyNames.SubDomains);
			DelegatesStr = GetDelegates(entry);
			AdProperties = GetAdditionalProperties(entry, (sr, value) => GetProperty(sr, value));
		}

		#endregion Constructors

		/// <summary>
		/// Only the first value is read and is cast to string, so a non-string value throws
		/// InvalidCastException; a missing attribute gives an empty string.
		/// </summary>
		private string GetProperty(SearchResult entry, string name)
		{
			string result = string.Empty;
			ResultPropertyValueCollection pr = entry.Properties[name];
			if (pr != null && pr.Count > 0)
			{
				result = (string)pr[0];
			}
			return result;
		}

		private IList<string> GetSmtpAddresses(SearchResult entry)
		{
			return GetProxyAddresses(entry, "smtp");
		}

		private IList<string> GetProxyAddresses(SearchResult entry, string protocol)
		{
			IList<string> result = new List<string>();
			if (UsersLogic.SyncProxyAddresses)
			{
				var proxies = entry.Properties[PropertyNames.ProxyAddresses];
				if (proxies.Count > 0)
				{
					if (protocol == null)
					{
						protocol = string.Empty;
					}
					if (protocol.Length > 0 && !protocol.EndsWith(":"))
					{
						protocol += ":";
					}
					foreach (string proxy in proxies)
					{
						if (proxy.ToLower().StartsWith(protocol))
						{
							string address = proxy.Substring(protocol.Length);
							if (!result.Contains(address))
							{
								result.Add(address);
							}
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Each value is stored as its ToString form, with duplicates dropped and the first-seen
		/// order kept.
		/// </summary>
		private List<string> GetProperties(SearchResult entry, string name)
		{
			var result = new List<string>();

			ResultPropertyValueCollection pr = entry.Properties[name];

			if (pr.Count > 0)
			{
				foreach (var item in pr)
				{
					if (!result.Contains(item.ToString()))
					{
						result.Add(item.ToString());
					}
				}
			}

			return result;
		}

		/// <summary>
		/// The userAccountControl bit is read first. A disabled result can then be reversed by the
		/// custom DisabledUser attribute: with DisabledUserField "[attr;yes,1]", the second ';'
		/// segment is cut before "]" and split into "yes" and "1". A trimmed attribute value equal
		/// to either one clears the flag. Exceptions in that check are logged, not thrown.
		/// </summary>
		private bool IsEntryDisabled(SearchResult entry)
		{
			bool result = false;
			var pr = entry.Properties[PropertyNames.UserAccountControl];

			if (pr.Count > 0 && pr[0] is int)
			{
				int userAccountControl = (int)pr[0];
				result = ((userAccountControl & ADS_UF_ACCOUNTDISABLE) == ADS_UF_ACCOUNTDISABLE);
			}

			if (result)
			{

				//check if there is a custom field for disabled user prop
				try
				{
					pr = entry.Properties[PropertyNames.DisabledUser];
					if (pr.Count > 0 && pr[0] is string)
					{
						string disabledUserString = UsersLogic.DisabledUserField;
						if (!String.IsNullOrEmpty(disabledUserString) && disabledUserString.Contains("[") && disabledUserString.Contains(";"))
						{
							string[] disabledrSplitted = disabledUserString.Split(new char[] { ';' });
							if (disabledrSplitted.Length > 1 && disabledrSplitted[1].IndexOf("]") > -1)
							{
								string disabledVal = (string)pr[0];
								disabledVal = disabledVal.Trim();

								string[] customVals = disabledrSplitted[1].Substring(0, disabledrSplitted[1].IndexOf("]")).Split(new char[] { ',' });

								foreach (string c in customVals)
								{
									if (disabledVal == c)
									{
										result = false;
										SelraNia.Common.Logging.Log.GetLog().Debug("User with " + PropertyNames.AccountName + ": " + GetProperty(entry, PropertyNames.AccountName) + " skipped disabled due to custom disabled property!");
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					SelraNia.Common.Logging.Log.ServerLog.Error("IsEntryDisabled failed! with " + PropertyNames.AccountName + ": " + GetProperty(entry, PropertyNames.AccountName), ex);
				}
			}

			return result;
		}

		#region Helpers

		/// <summary>
		/// Same contract as the SearchResult overload: the first value cast to string, or an empty
		/// string if it is absent.
		/// </summary>
		private string GetProperty(DirectoryEntry entry, string name)
		{
			string result = string.Empty;
			PropertyValueCollection pr = entry.Properties[name];
			if (pr != null && pr.Count > 0)
			{
				result = (string)pr[0];
			}

			return result;
		}

		private IList<string> GetSmtpAddresses(DirectoryEntry entry)
		{
			return GetProxyAddresses(entry, "smtp");
		}

		/// <summary>
		/// Used only by the obsolete constructor; it reads every value with duplicates removed and
		/// does not check the count first.
		/// </summary>
		private List<string> GetEmployees(DirectoryEntry entry)
		{
			List<string> result = new List<string>();

			var pr = entry.Properties[PropertyNames.Employees];
			if (pr != null)
			{
				foreach (var item in pr)
				{
					if (!result.Contains(item.ToString()))
					{
						result.Add(item.ToString());
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Only the first value is split on ';', so "a;b;a;" gives "a", "b" and "", with duplicates
		/// removed but empty segments kept.
		/// </summary>
		private List<string> GetDelegates(DirectoryEntry entry)
		{
			List<string> result = new List<string>();

			PropertyValueCollection pr = entry.Properties[PropertyNames.Delegates];
			if (pr != null && pr.Count > 0)
			{
				string delegatesList = (string)pr[0];
				string[] delegationArray = delegatesList.Split(';');
				foreach (string delegation in delegationArray)
				{
					if (!result.Contains(delegation))
					{
						result.Add(delegation);
					}
				}
			}

			return result;
		}

		private List<string> GetDelegates(SearchResult entry)
		{
			List<string> result = new List<string>();

			ResultPropertyValueCollection pr = entry.Properties[PropertyNames.Delegates];
			if (pr != null && pr.Count > 0)
			{
				string delegatesList = (string)pr[0];
				string[] delegationArray = delegatesList.Split(';');
				foreach (string delegation in delegationArray)
				{
					if (!result.Contains(delegation))
					{
						result.Add(delegation);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Generic over the source type so both constructors share it; for each configured pair it
		/// reads the attribute named by Value and stores the result under Key, escaping double
		/// quotes, before serialising the dictionary to JSON.
		/// </summary>
		private string GetAdditionalProperties<T>(T entry, Func<T, string, string> GetProperty)
		{
			string result = "";

			Dictionary<string, string> AdditionalPropertiesDic = new Dictionary<string, string>();

			PropertyNames.ADProperties.ToList().ForEach(p =>
			{
				var val = GetProperty(entry, p.Value);
				AdditionalPropertiesDic.Add(p.Key.Replace("\"", "\\\""), val);
			});

			result = JSONHelper.ToJSON(AdditionalPropertiesDic);

			return result;
		}

		private IList<string> GetProxyAddresses(DirectoryEntry entry, string protocol)
		{
			IList<string> result = new List<string>();

			if (UsersLogic.SyncProxyAddresses)
			{
				var proxies = entry.Properties[PropertyNames.ProxyAddresses];
				if (proxies != null)
				{
					if (protocol == null)
					{
						protocol = string.Empty;
					}
					if (protocol.Length > 0 && !protocol.EndsWith(":"))
					{
						protocol += ":";
					}
					foreach (string proxy in proxies)
					{
						if (proxy.ToLower().StartsWith(protocol))
						{
							string address = proxy.Substring(protocol.Length);
							if (!result.Contains(address))
							{
								result.Add(address);
							}
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// PropertyValueCollection.Value is null when the attribute is empty and an array when it
		/// has several values, so only a single int value is tested for the disable bit.
		/// </summary>
		private bool IsEntryDisabled(DirectoryEntry entry)
		{
			bool result = false;
			var pr = entry.Properties[PropertyNames.UserAccountControl];

			if (pr.Value != null && pr.Value is int)
			{
				int userAccountControl = (int)pr.Value;
				result = ((userAccountControl & ADS_UF_ACCOUNTDISABLE) == ADS_UF_ACCOUNTDISABLE);
			}

			if (result)
			{

				//check if there is a custom field for disabled user prop
				try
				{
					pr = entry.Properties[PropertyNames.DisabledUser];
					if (pr.Value != null && pr.Value is string)
					{
						string disabledUserString = UsersLogic.DisabledUserField;
						if (!string.IsNullOrEmpty(disabledUserString) && disabledUserString.Contains("[") && disabledUserString.Contains(";"))
						{
							string[] disabledrSplitted = disabledUserString.Split(new char[] { ';' });
							if (disabledrSplitted.Length > 1 && disabledrSplitted[1].IndexOf("]") > -1)
							{
								string disabledVal = (string)pr.Value;
								disabledVal = disabledVal.Trim();

								string[] customVals = disabledrSplitted[1].Substring(0, disabledrSplitted[1].IndexOf("]")).Split(new char[] { ',' });

								foreach (string c in customVals)
								{
									if (disabledVal == c)
									{
										result = false;
										SelraNia.Common.Logging.Log.GetLog().Debug("User with " + PropertyNames.AccountName + ": " + GetProperty(entry, PropertyNames.AccountName) + " skipped disabled due to custom disabled property!");
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					SelraNia.Common.Logging.Log.ServerLog.Error("IsEntryDisabled failed! with " + PropertyNames.AccountName + ": " + GetProperty(entry, PropertyNames.AccountName), ex);
				}
			}

			return result;
		}

		#endregion Helpers

		public override string ToString()
		{
			return LoginName;
		}

		/// <summary>
		/// Drops everything up to the first backslash, so "corp\ann" becomes "ann"; a name without
		/// a backslash is returned unchanged.
		/// </summary>
		private string GetLoginNameWithoutDomain(string loginName)
		{
			if (loginName.Contains("\\"))
			{
				loginName = loginName.Substring(loginName.IndexOf("\\") + 1);
			}
			return loginName;
		}


		/// <summary>
		/// Recurses through Members, so a group's members are converted in turn; every result is
		/// marked as an NT account with the LDAP client type.
		/// </summary>
		public SelraNia.Shared.Web.Common.Entities.Admin.User GetUser()
		{
			SelraNia.Shared.Web.Common.Entities.Admin.User st = new SelraNia.Shared.Web.Common.Entities.Admin.User
			{
				DisplayName = !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : AccountName,
				Department = Department,
				DomainName = DomainName,
				SubDomains = SubDomains,
				IsDisabled = !Enabled,
				JobTitle = Title,
				UserName = GetLoginNameWithoutDomain(LoginName),
				LoginName = LoginName,
				IsGroup = IsGroup,
				Members = Members.ConvertAll(i => i.GetUser()),
				IsNT = true,
				ClientType = SelraNia.Common.Types.ClientType.LDAP,
			};

			// The primary mail address is added before the proxy SMTP addresses, so it comes first
			// in the user's e-mail list.
			if (!string.IsNullOrWhiteSpace(EmailAddress))
			{
				st.AddEmail(EmailAddress);
			}

			SmtpAddresses.ToList().ForEach(i =>
			{
				st.AddEmail(i);
			});

			return st;
		}
	}
}
