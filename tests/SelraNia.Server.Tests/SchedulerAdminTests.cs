using SelraNia.Server.HttpHandlers.AdminConsole;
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
			// Creator holds the job group. "ScheduledReport-2-5-55" gives sub domain 2; "DEFAULT"
			// has no such parts and is left out.
			call.Db.Answer(FakeDb.Rows("ID,Creator,Enabled", new object[] { "report_1", "ScheduledReport-2-5-55", true }, new object[] { "other", "DEFAULT", false }));

			string answer = call.Run(new SearchScheduledItemsHandler().HandleRequest, "Key=SearchScheduledItems&Type=1");

			Assert.EndsWith("FROM QRTZ_SR_TRIGGERS", call.Db.Commands[0]);
			Assert.Contains("{\"ID\":\"report_1\",\"Enabled\":true,\"Creator\":\"2\"}", answer);
			Assert.DoesNotContain("other", answer);
		}
	}
}
