using System.Security;
using SelraNia.Server.AdminConsole;
using SelraNia.Server.HttpHandlers.AdminConsole;
using SelraNia.Shared.Web.Common.Entities.Admin;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The admin console's scheduler page (SearchScheduledItems) lists the recurring items' (Type 0) or the scheduled reports'
	// triggers with the sub domain of their creator, the second part of the job group the scheduler stores them under
	// ("EntityName-SubDomainId-UserId-EntityId"); triggers of no such group are not shown.
	[Collection("Application")]
	public class SchedulerAdminTests
	{
		[Fact]
		public void SearchScheduledItems_ListsTheReportsWithTheirCreatorsSubDomain()
		{
			DashboardCall call = new DashboardCall { Role = "Admin" };
			call.Db.Answer(FakeDb.Rows("ID,Creator,Enabled", new object[] { "report_1", "ScheduledReport-2-5-55", true }, new object[] { "other", "DEFAULT", false }));

			string answer = call.Run(new SearchScheduledItemsHandler().HandleRequest, "Key=SearchScheduledItems&Type=1");

			Assert.EndsWith("FROM QRTZ_SR_TRIGGERS", call.Db.Commands[0]);
			Assert.Contains("{\"ID\":\"report_1\",\"Enabled\":true,\"Creator\":\"2\"}", answer);
			Assert.DoesNotContain("other", answer);
		}

		// The page is the administrator's: a user who is none, where the licence counts more than three users, neither lists
		// the triggers nor pauses or resumes them.
		[Fact]
		public void ScheduledItems_RefuseAUserWhoIsNoAdministrator()
		{
			DashboardCall call = new DashboardCall { AdminLicence = true };

			SecurityException search = Assert.Throws<SecurityException>(() => call.Run(AsUserOfTen(new SearchScheduledItemsHandler().HandleRequest), "Key=SearchScheduledItems&Type=1"));
			SecurityException save = Assert.Throws<SecurityException>(() => call.Run(AsUserOfTen(new SaveScheduledStateHandler().HandleRequest), "Key=SaveScheduledState&scheduledPauged=" + System.Uri.EscapeDataString("[\"report_1\"]")));

			Assert.Equal("Not Administrator", search.Message);
			Assert.Equal("Not Administrator", save.Message);
			Assert.Empty(call.Db.Commands);
		}

		// the handler, where the licence counts ten users
		private static System.Action<System.Web.HttpContext> AsUserOfTen(System.Action<System.Web.HttpContext> handler)
		{
			return context =>
			{
				AdminModal.LicenseLogic.License.Roles.Add(new RoleLicense { Name = "User", ExistingCount = 10 });
				handler(context);
			};
		}
	}
}
