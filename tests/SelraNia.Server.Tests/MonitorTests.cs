using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using Xunit;

namespace SelraNia.Server.Tests
{
	// User-activity monitoring (SetMonitorStatus, GetMonitorStatus, ...): the client sets its user on or off line through
	// SetPrincipalMonitorStatus and gets back the status ABPrincipalMonitor then holds
	// (here the stored procedure kept it off line).
	[Collection("Application")]
	public class MonitorTests
	{
		[Fact]
		public void SetMonitorStatus_StoresTheUsersStatus_AndGivesTheStoredOne()
		{
			DashboardCall call = new DashboardCall();
			// This is the row the procedure left: status 1, not the 2 asked for. The answer must
			// be this read-back value.
			call.Db.Answer(FakeDb.Rows("PrincipalID,CurrentStatus", new object[] { DashboardCall.UserID, 1 }));

			string answer = call.Run(new SetMonitorStatusHandler().HandleRequest, "Key=SetMonitorStatus&Status=2");

			// The procedure runs before the read, so the answer reflects what it stored.
			Assert.Equal(";EXEC [dbo].[SetPrincipalMonitorStatus] 5, 2", call.Db.Commands[0]);
			Assert.EndsWith("FROM [ABPrincipalMonitor] WHERE [PrincipalID] = 5", call.Db.Commands[1]);
			Assert.Equal("1", answer);
		}
	}
}
