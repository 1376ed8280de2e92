using System;
using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using Xunit;

namespace SelraNia.Server.Tests
{
	// An item saved in the background (SaveItem async) is polled by its GUID (PublishPolling): the user's ABDocPublish rows
	// give their status and item; a save that failed before it reached the database is known from the cache.
	[Collection("Application")]
	public class AsyncSaveTests
	{
		[Fact]
		public void PublishPolling_GivesTheStoredStatus_AndAFailureKnownOnlyToTheCache()
		{
			string stored = Guid.NewGuid().ToString(), failed = Guid.NewGuid().ToString();
			// This GUID has no database row, so its status -1 comes only from the cache.
			EntityBaseCache<ABDocPublish>.SaveItem(failed, new ABDocPublish { GUID = failed, PrincipalID = DashboardCall.UserID, Status = -1, JSON = "{}" });
			DashboardCall call = new DashboardCall();
			call.Db.Answer(FakeDb.Rows("GUID,PrincipalID,DelegateID,Status,Active,JSON,Error",
				new object[] { stored, DashboardCall.UserID, DashboardCall.UserID, 1, true, "{\"DocID\":9,\"Template\":{}}", "" }));

			string answer = call.Run(new PublishPollingHandler().HandleRequest, "Key=PublishPolling&DelegateID=5&GUIDs=[\"" + stored + "\",\"" + failed + "\"]");

			Assert.Contains("[ABDocPublish]", call.Db.Commands[0]);
			// DelegateID 5 from the request must reach the WHERE clause.
			Assert.Contains("5", call.Db.Commands[0].Substring(call.Db.Commands[0].IndexOf("WHERE")));
			Assert.Matches("\"Guid\":\"" + stored + "\".*\"Status\":1", answer);
			Assert.Matches("\"DocID\":9", answer);
			// Both GUIDs are answered: the stored one with status 1 and DocID 9, and the cached
			// failure with -1.
			Assert.Matches("\"Guid\":\"" + failed + "\".*\"Status\":-1", answer);
			EntityBaseCache<ABDocPublish>.RemoveItem(failed);
		}
	}
}
