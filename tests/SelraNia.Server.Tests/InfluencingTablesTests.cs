using SelraNia.Server.HttpHandlers.Dashboard.Handlers.Templates;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.InfluencingTables;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The form designer's lookup tables (GetInfluencingTables): the ABInfluencingTables with their columns, for a user who
	// may build reports; others get none.
	[Collection("Application")]
	public class InfluencingTablesTests
	{
		[Fact]
		public void GetInfluencingTables_GivesTheTablesAndTheirColumns_OnlyToReportBuilders()
		{
			DashboardCall builder = new DashboardCall { Role = "Pro" };
			// One query returns two result sets, the tables and then their columns, so both go in
			// a single Answer.
			builder.Db.Answer(FakeDb.Rows("InfluencingTableID,Name", new object[] { 2, "Cities" }), FakeDb.Rows("ID,Value", new object[] { 2, "Region" }));
			DashboardCall user = new DashboardCall();
			// none cached (and the cache made outside a request: Mono's System.Web can't configure it inside one made here)
			EntityBaseCache<InfluencingTables>.RemoveItem("InfluencingTables");

			string tables = builder.Run(new GetInfluencingTablesHandler().HandleRequest, "Key=GetInfluencingTables");
			// He runs after the builder, when the tables could be cached; he still gets none and
			// runs no query.
			string none = user.Run(new GetInfluencingTablesHandler().HandleRequest, "Key=GetInfluencingTables");
			EntityBaseCache<InfluencingTables>.RemoveItem("InfluencingTables");

			Assert.Contains("FROM ABInfluencingTables IT", Assert.Single(builder.Db.Commands));
			Assert.Contains("\"InfluencingTableID\":2,\"Name\":\"Cities\"", tables);
			Assert.Contains("\"Value\":\"Region\"", tables);
			Assert.Empty(user.Db.Commands);
			Assert.DoesNotContain("Cities", none);
		}
	}
}
