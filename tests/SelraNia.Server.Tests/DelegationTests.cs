using System.Collections.Generic;
using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Delegation: a row of ABPrincipalRights lets PrincipalIDWithRights act for PrincipalID. A user who acts for another
	// sets how he is mailed about that one's items (SaveDelegateSettings); a user's own delegates (MyDelegates, saved with
	// his settings) are stored as the ones who act for him.
	[Collection("Application")]
	public class DelegationTests
	{
		[Fact]
		public void SaveDelegateSettings_SetsTheMailOptionsOfTheRowByWhichTheUserActsForTheOther()
		{
			DashboardCall call = new DashboardCall();
			call.Delegates.Add(new DelegateItem { ID = 7, UserType = 1 });
			call.Db.Answer(FakeDb.Rows("PrincipalID,PrincipalIDWithRights,EmailNotificationOptions,DocumentsEmailNotificationOptions", new object[] { 7, 5, 0, 0 }));

			call.Run(new SaveDelegateSettingsHandler().HandleRequest, "Key=SaveDelegateSettings&DelegateID=7&NotificationOptions=2&DocumentsNotificationOptions=1");

			Assert.EndsWith("WHERE (([AR].[PrincipalID] = 7) AND ([AR].[PrincipalIDWithRights] = 5))", call.Db.Commands[0]);
			Assert.Equal("UPDATE ABPrincipalRights SET EmailNotificationOptions = 2, DocumentsEmailNotificationOptions = 1 WHERE PrincipalID = 7 AND PrincipalIDWithRights = 5", call.Db.Commands[1]);
			Assert.Equal("UPDATE dbo.ABPrincipals SET TStamp = TStamp + 1 WHERE PrincipalID = 7", call.Db.Commands[2]);
		}

		[Fact]
		public void SavedDelegates_AreStoredAsActingForTheUser_AndHisOthersDropped()
		{
			DashboardCall call = new DashboardCall();
			FullPrincipal user = new FullPrincipal { PrincipalID = 5, MyDelegates = new List<DelegateItem> { new DelegateItem { ID = 7 } } };

			call.Run(context => user.SaveDelegates(false), "Key=SaveSettings");

			Assert.Equal(new[] {
				"DELETE FROM ABPrincipalRights WHERE PrincipalID = 5 AND PrincipalIDWithRights NOT IN (7)",
				"IF NOT EXISTS (SELECT 1 FROM ABPrincipalRights WHERE PrincipalID = 5 AND PrincipalIDWithRights = 7) INSERT INTO ABPrincipalRights (PrincipalID, PrincipalIDWithRights) VALUES (5, 7)"
			}, call.Db.Commands);
		}

		// The dispatcher's items queues are saved for the user himself or one he acts for, as its settings and buttons are: for
		// another principal they are answered back unsaved, while his own go on to DispatcherModal's SqlConnection (none here).
		[Fact]
		public void SaveItemsQueues_ForAnotherPrincipal_AreNotSaved()
		{
			DashboardCall call = new DashboardCall();
			EntityBaseCache<EmployeeItem>.SaveItems(DashboardCall.UserID, new List<EmployeeItem>());
			EntityBaseCache<EmployeeItem>.SaveItems("HierarchyEmployees_" + DashboardCall.UserID, new List<EmployeeItem>());
			string queues = System.Uri.EscapeDataString("[{\"ViewID\":3,\"Settings\":{\"Size\":10}}]");
			string answer = null;
			System.Exception other, own;
			try
			{
				other = Record.Exception(() => answer = call.Run(DashboardCall.Handler("SaveItemsQueues"), "Key=SaveItemsQueues&DelegateID=9&ItemsQueues=" + queues));
				own = Record.Exception(() => call.Run(DashboardCall.Handler("SaveItemsQueues"), "Key=SaveItemsQueues&ItemsQueues=" + queues));
			}
			finally
			{
				EntityBaseCache<EmployeeItem>.RemoveItems(DashboardCall.UserID);
				EntityBaseCache<EmployeeItem>.RemoveItems("HierarchyEmployees_" + DashboardCall.UserID);
			}

			Assert.Null(other);
			Assert.Contains("\"ViewID\":3", answer);
			Assert.Contains("ServerWebModal.GetConn", own.StackTrace);
		}
	}
}
