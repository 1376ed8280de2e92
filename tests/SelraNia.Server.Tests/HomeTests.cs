using System;
using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The dashboard's home (GetAllData, GetMyWeeks, SaveHomePage, ...): the user's week, his next six work days and any other
	// day an item of his is due on, each with the items DASHGetMyWeek gives for it.
	[Collection("Application")]
	public class HomeTests
	{
		[Fact]
		public void GetMyWeeks_PutsTheUsersItemsOnTheirDueDays()
		{
			DashboardCall call = new DashboardCall();
			// Relative to the run's date, so the item's due day is always one of the days
			// answered.
			DateTime tomorrow = DateTime.Today.AddDays(1);
			call.Db.Answer(FakeDb.Rows("DueDate", new object[] { tomorrow }));

			string answer = call.Run(new GetMyWeeksHandler().HandleRequest, "Key=GetMyWeeks");

			// One call to the procedure feeds every day of the answer.
			Assert.Equal("EXEC [dbo].[DASHGetMyWeek] 5, 6", Assert.Single(call.Db.Commands).Trim());
			// At least five days come back with no items.
			Assert.Matches("(\"DayItems\":\\[\\].*){5}", answer);
			Assert.Contains("{\"Date\":\"" + tomorrow.ToString("yyyy-MM-dd") + "T00:00:00\",\"DayItems\":[{\"DueDate\":\"" + tomorrow.ToString("yyyy-MM-dd") + "T00:00:00\"}]}", answer);
		}
	}
}
