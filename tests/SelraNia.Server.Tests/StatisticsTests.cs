using System.Collections.Generic;
using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using SelraNia.Shared.Web.Common.Entities;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Statistics (GetStatistics, SaveStatistic, DeleteStatistic, ...): a user deletes his own chart by turning its
	// ABStatistics row off, and saves one with its sort and properties.
	[Collection("Application")]
	public class StatisticsTests
	{
		[Fact]
		public void DeleteStatistic_TurnsTheUsersStatisticOff()
		{
			DashboardCall call = new DashboardCall();
			// the statistics' cache, which the delete updates, is made outside the request (Mono's System.Web can't make it in one)
			EntityBaseCache<Statistic>.RemoveItem(12);
			call.Db.Answer(FakeDb.Rows("StatisticID,Active,CreatedBy,Name", new object[] { 12, true, 5, "Open by month" }));

			string answer = call.Run(new DeleteStatisticHandler().HandleRequest, "Key=DeleteStatistic&StatisticID=12");

			// The row is read first, and the update then writes its other columns back, such as
			// Name, with Active set to 0.
			Assert.EndsWith("FROM [ABStatistics] WHERE [StatisticID] = 12", call.Db.Commands[0]);
			Assert.StartsWith("UPDATE [ABStatistics] SET [Active] = 0,", call.Db.Commands[1]);
			Assert.Contains("[Name] = Open by month", call.Db.Commands[1]);
			Assert.EndsWith("WHERE [StatisticID] = 12", call.Db.Commands[1]);
			// The answer is the StatisticID that was turned off.
			Assert.Equal("12", answer);
		}

		// A deleted chart leaves the statistics' cache: GetStatistic and GetStatistics (without refresh) no longer serve it.
		[Fact]
		public void DeleteStatistic_TakesTheStatisticOutOfTheCache()
		{
			DashboardCall call = new DashboardCall();
			EntityBaseCache<Statistic>.SaveItem(12, new Statistic { StatisticID = 12 });
			// Both the single item and the user's list are cached, and the delete must drop 12
			// from both while 13 stays in the list.
			EntityBaseCache<Statistic>.SaveItems(DashboardCall.UserID, new List<Statistic> { new Statistic { StatisticID = 12 }, new Statistic { StatisticID = 13 } });
			call.Db.Answer(FakeDb.Rows("StatisticID,Active,CreatedBy,Name", new object[] { 12, true, 5, "Open by month" }));
			try
			{
				call.Run(new DeleteStatisticHandler().HandleRequest, "Key=DeleteStatistic&StatisticID=12");

				Assert.Null(EntityBaseCache<Statistic>.GetItem(12));
				Assert.Equal(13, Assert.Single(EntityBaseCache<Statistic>.GetItems(DashboardCall.UserID)).StatisticID);
			}
			finally
			{
				// The cache is static, so these entries are removed to keep them from reaching
				// other tests.
				EntityBaseCache<Statistic>.RemoveItem(12);
				EntityBaseCache<Statistic>.RemoveItems(DashboardCall.UserID);
			}
		}

		// The chart's sort and properties come as objects and go to ABStatistics' Sort and Properties as their JSON, once.
		[Fact]
		public void SaveStatistic_WritesItsSortAndPropertiesAsTheirJson()
		{
			DashboardCall call = new DashboardCall();
			// the statistics' cache, which the save fills, is made outside the request (Mono's System.Web can't make it in one)
			EntityBaseCache<Statistic>.RemoveItem(12);

			string answer = call.Run(new SaveStatisticHandler().HandleRequest, "Key=SaveStatistic&Statistic="
				+ "{\"StatisticID\":12,\"CreatedBy\":5,\"Name\":\"Open\",\"StatisticType\":1,\"Sort\":{\"SortField\":\"Due\"},\"Properties\":{\"Legend\":\"Right\"}}");

			// There is only one command: the save updates the row without reading it first.
			string update = Assert.Single(call.Db.Commands);
			Assert.StartsWith("UPDATE [ABStatistics] SET", update);
			Assert.Contains("[Properties] = {\"Legend\":\"Right\"},", update);
			Assert.Contains("[Sort] = {\"SortField\":\"Due\"},", update);
			Assert.Contains("\"Sort\":{\"SortField\":\"Due\"}", answer);
			Assert.Contains("\"Properties\":{\"Legend\":\"Right\"}", answer);
			// Clears the cached item that the save filled.
			EntityBaseCache<Statistic>.RemoveItem(12);
		}
	}
}
