using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using SelraNia.Shared.Web.Common.Entities;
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
			// Principal 9 holds the lowest right (0), but the user does not act for him. Between
			// 5, the user (right 3), and 7, his delegate (right 1), 7 wins.
			call.Db.Answer(FakeDb.Rows("DocID,PrincipalID,AccessRight", new object[] { 40, 5, 3 }, new object[] { 40, 7, 1 }, new object[] { 40, 9, 0 }));

			string answer = call.Run(new GetItemDelegateHandler().HandleRequest, "Key=GetItemDelegate&DocID=40");

			Assert.EndsWith("FROM [ABDocRights] [AR] \nWHERE ([AR].[DocID] = 40)", Assert.Single(call.Db.Commands));
			Assert.Equal("7", answer);
		}
	}
}
