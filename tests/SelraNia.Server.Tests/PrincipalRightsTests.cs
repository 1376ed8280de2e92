using System.Collections.Generic;
using SelraNia.Server.AdminConsole;
using SelraNia.Shared.Web.Common.Entities;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Loading a principal (Login, GetPrincipal) sets its rights from its role and the roles it contains (UsersLogic.SetRights):
	// administrators have all; a sub domain's administrators the admin console and creating templates; the process-manager
	// roles updating them and reports; other users none.
	public class PrincipalRightsTests
	{
		private static PrincipalItem Principal(string role, params string[] containedRoles)
		{
			PrincipalItem principal = new PrincipalItem { Role = role, Roles = new List<IDNameItem>() };
			foreach (string contained in containedRoles)
			{
				principal.Roles.Add(new IDNameItem { Name = contained });
			}
			new UsersLogic().SetRights(principal);
			return principal;
		}

		private static string Rights(PrincipalItem p)
		{
			// The order is IsAdmin, admin console, create, update, reporting. The expected strings
			// below follow it.
			return string.Join(",", p.IsAdmin, p.IsAdminConsoleAllowed, p.CreateType, p.UpdateType, p.IsReportingAllowed);
		}

		[Fact]
		public void RightsFollowTheRoleAndTheRolesItContains()
		{
			Assert.Equal("True,True,True,True,True", Rights(Principal("Administrator")));
			// Manager gets the sub domain administrator's rights only through the contained
			// LocalAdministrator role.
			Assert.Equal("False,True,True,True,True", Rights(Principal("Manager", "LocalAdministrator")));
			// Pro may update and see reports, but not create.
			Assert.Equal("False,False,False,True,True", Rights(Principal("Pro")));
			Assert.Equal("False,False,False,False,False", Rights(Principal("NotifyOnly")));
		}
	}
}
