using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Groups and teams (GetGroups, SaveGroup, GetGroupMembersByMail, ...): the addresses of the members of the group that
	// owns a mail address.
	[Collection("Application")]
	public class GroupsTests
	{
		[Fact]
		public void GetGroupMembersByMail_GivesTheMembersAddresses()
		{
			DashboardCall call = new DashboardCall();
			// One row per member address; the answer lists them in this order.
			call.Db.Answer(FakeDb.Rows("Email", new object[] { "ann@example.com" }, new object[] { "bob@example.com" }));

			string answer = call.Run(new GetGroupMembersByMailHandler().HandleRequest, "Key=GetGroupMembersByMail&GroupMail=sales@example.com");

			string query = Assert.Single(call.Db.Commands);
			Assert.Contains("SELECT MemberID FROM ABGroupMembers WHERE GroupID IN", query);
			// The group is found by the address's owner and its members in one nested query; the
			// address shows unquoted because FakeDb inlines values.
			Assert.Contains("SELECT PrincipalID FROM ABEmails WHERE Email = sales@example.com", query);
			Assert.Equal("[\"ann@example.com\",\"bob@example.com\"]", answer);
		}
	}
}
