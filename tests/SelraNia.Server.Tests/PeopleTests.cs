/*
 * Checks GetUserNotificationOptionsHandler: the JSON list of addresses in the request goes into a
 * single query, and the fake database's one row comes back as the handler's JSON answer.
 */
using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using Xunit;

namespace SelraNia.Server.Tests
{
	// People lookup (GetUsers, GetUserName, GetUserNotificationOptions, ...): how the owners of the given addresses, their
	// groups' members and those who act for them want to be mailed.
	[Collection("Application")]
	public class PeopleTests
	{
		[Fact]
		public void GetUserNotificationOptions_GivesTheOptionsOfTheAddressesOwnersAndTheirDelegates()
		{
			DashboardCall call = new DashboardCall();
			call.Db.Answer(FakeDb.Rows("PrincipalID,PrincipalName,PrincipalEmail,DelegateID,DelegateName,DelegateEmail,EmailNotificationOptions,DocumentsEmailNotificationOptions",
				new object[] { 9, "Dana", "dana@example.com", 7, "Boss", "boss@example.com", 2, 1 }));

			// The Emails value is a JSON array of addresses, as the client sends it.
			string answer = call.Run(new GetUserNotificationOptionsHandler().HandleRequest, "Key=GetUserNotificationOptions&Emails=[\"boss@example.com\"]");

			string query = Assert.Single(call.Db.Commands);
			// The same address list filters two joins, one on P and one on PR.
			Assert.Contains("INNER JOIN ABEmails E ON E.PrincipalID = P.PrincipalID AND E.Email IN (boss@example.com)", query);
			Assert.Contains("INNER JOIN ABEmails E ON E.PrincipalID = PR.PrincipalID AND Email IN (boss@example.com)", query);
			// The answer's keys come out in alphabetical order, not in the order of the fake row's
			// columns.
			Assert.Equal("[{\"DelegateEmail\":\"boss@example.com\",\"DelegateID\":7,\"DelegateName\":\"Boss\",\"DocumentsEmailNotificationOptions\":1,\"EmailNotificationOptions\":2,"
				+ "\"PrincipalEmail\":\"dana@example.com\",\"PrincipalID\":9,\"PrincipalName\":\"Dana\"}]", answer);
		}
	}
}
