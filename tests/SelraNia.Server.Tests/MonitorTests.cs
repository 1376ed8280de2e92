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
			call.Db.Answer(FakeDb.Rows("PrincipalID,CurrentStatus", new object[] { DashboardCall.UserID, 1 }));

			string answer = call.Run(new SetMonitorStatusHandler().HandleRequest, "Key=SetMonitorStatus&Status=2");

			Assert.Equal(";EXEC [dbo].[SetPrincipalMonitorStatus] 5, 2", call.Db.Commands[0]);
			Assert.EndsWith("FROM [ABPrincipalMonitor] WHERE [PrincipalID] = 5", call.Db.Commands[1]);
			Assert.Equal("1", answer);
		}

		// The user-activity report (GetUserActivityReportData) counts work hours (Sun-Thu, 8:00-17:00): an item started on Monday
		// after the day's work end and acted on Tuesday at 10:00 takes two hours (Monday none), and is due in four (Tuesday 12:00).
		[Fact]
		public void UserActivityReport_ItemStartedAfterTheWorkDay_CountsNoHoursThatDay()
		{
			DashboardCall call = new DashboardCall { Role = "Admin" };
			string day = "{\"FromHour\":\"8:00\",\"ToHour\":\"17:00\"}";
			string week = "{\"WorkDays\":\"Sun-Thu\",\"WorkHours\":[" + string.Join(",", System.Linq.Enumerable.Repeat(day, 7)) + "]}";
			call.Db.Answer(FakeDb.Rows("DocID,DueDate,StartDate,Subject,TemplateID", new object[] { 100, "2024-05-07 12:00", "2024-05-06 18:00", "Budget", 10 }),
				FakeDb.Rows("ActionData,ActionName,ButtonID,CreatedOn,DelegateID,DocID,PrincipalID,PrincipalName,WorkWeekJSON",
					new object[] { null, "Done", 1, "2024-05-07 10:00", 5, 100, 5, "ann", week }));

			string answer = call.Run(DashboardCall.Handler("GetUserActivityReportData"), "Key=GetUserActivityReportData&PrincipalID=5", "MonitorUserActivity", "True");

			Assert.Contains("\"Duration\":2.0,", answer);
			Assert.Contains("\"SLA\":4.0,", answer);
		}
	}
}
