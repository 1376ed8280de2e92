using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Statistics (GetStatistics, SaveStatistic, DeleteStatistic, ...): a user deletes his own chart by turning its
	// ABStatistics row off.
	[Collection("Application")]
	public class StatisticsTests
	{
		[Fact]
		public void DeleteStatistic_TurnsTheUsersStatisticOff()
		{
			DashboardCall call = new DashboardCall();
			call.Db.Answer(FakeDb.Rows("StatisticID,Active,CreatedBy,Name", new object[] { 12, true, 5, "Open by month" }));

			string answer = call.Run(new DeleteStatisticHandler().HandleRequest, "Key=DeleteStatistic&StatisticID=12");

			Assert.EndsWith("FROM [ABStatistics] WHERE [StatisticID] = 12", call.Db.Commands[0]);
			Assert.StartsWith("UPDATE [ABStatistics] SET [Active] = 0,", call.Db.Commands[1]);
			Assert.Contains("[Name] = Open by month", call.Db.Commands[1]);
			Assert.EndsWith("WHERE [StatisticID] = 12", call.Db.Commands[1]);
			Assert.Equal("12", answer);
		}
	}
}
