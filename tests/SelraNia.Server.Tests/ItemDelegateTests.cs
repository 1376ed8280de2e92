using System.Collections.Generic;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Reading items (GetItem, GetItems, GetItemDelegate, ...): the client opens an item as the one, of the user and those he
	// acts for, who has the best right on it in ABDocRights (the lowest AccessRight; the user himself on a tie).
	[Collection("Application")]
	public class ItemDelegateTests
	{
		[Fact]
		public void GetItemDelegate_IsWhoeverTheUserActsForWithTheBestRight()
		{
			DashboardCall call = new DashboardCall();
			call.Delegates.Add(new DelegateItem { ID = 7, UserType = 1 });
			call.Db.Answer(FakeDb.Rows("DocID,PrincipalID,AccessRight", new object[] { 40, 5, 3 }, new object[] { 40, 7, 1 }, new object[] { 40, 9, 0 }));

			string answer = call.Run(new GetItemDelegateHandler().HandleRequest, "Key=GetItemDelegate&DocID=40");

			Assert.EndsWith("FROM [ABDocRights] [AR] \nWHERE ([AR].[DocID] = 40)", Assert.Single(call.Db.Commands));
			Assert.Equal("7", answer);
		}

		// GetItem: an item asked for by its reference alone, to be locked (the dispatcher opens it), is the referenced document
		// (here as the item cache holds it with its activity, its TStamp unchanged), locked for the user; his other locks stay.
		[Fact]
		public void GetItem_LockByReference_LocksTheReferencedDocument()
		{
			EntityBaseCache<Item>.SaveItem(40L, new Item(0) { DocID = 40, Reference = "R-17", Activities = { new SelraNia.Common.Entities.Activity { DocID = 40 } }, ItemUserInfo = new List<ItemUserInfo> { new ItemUserInfo { PrincipalID = DashboardCall.UserID } } });
			EntityBaseCache<TemplatesFields>.SaveItem("1_-1_-1", new TemplatesFields());
			DashboardCall call = new DashboardCall();
			call.Db.Answer(FakeDb.Rows("DocID", new object[] { 40 }));
			call.Db.Answer(FakeDb.Rows("Result", new object[] { "1" }));
			call.Db.Answer(FakeDb.Rows("TStamp", new object[] { 0 }));
			string answer;
			try
			{
				answer = call.Run(DashboardCall.Handler("GetItem"), "Key=GetItem&LockItem=true&Reference=R-17", "ItemsCachingTime", "720", "UseDateTime", "False", "GroupFieldID", "-1");
			}
			finally
			{
				EntityBaseCache<Item>.RemoveItem(40L);
				EntityBaseCache<TemplatesFields>.RemoveItem("1_-1_-1");
			}

			Assert.Equal("SELECT DocID FROM ABDocs WHERE Reference = R-17", call.Db.Commands[0]);
			Assert.Contains("VALUES(40, 5, ", call.Db.Commands[1]);
			Assert.DoesNotContain(call.Db.Commands, c => c.Contains("DELETE FROM ABDocLocks"));
			Assert.Contains("\"Reference\":\"R-17\"", answer);
		}
	}
}
