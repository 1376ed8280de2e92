using System.DirectoryServices.AccountManagement;
using System.Security.Authentication;

namespace SelraNia.Server.Logic
{
	/// <summary>
	/// Checks a user's domain credentials without a Windows logon session (used when LogonUser refuses the
	/// workstation): the domain controller validates them.
	/// </summary>
	public static class SspiMethods
	{
		public static bool LogonUser(string userName, string password, string domain)
		{
			using (var context = string.IsNullOrEmpty(domain) ? new PrincipalContext(ContextType.Domain) : new PrincipalContext(ContextType.Domain, domain))
			{
				if (!context.ValidateCredentials(userName, password))
				{
					throw new InvalidCredentialException("The user name or password is not valid for " + (domain ?? "the domain") + ".");
				}
				return true;
			}
		}
	}
}
