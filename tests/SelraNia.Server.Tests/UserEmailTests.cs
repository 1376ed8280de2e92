using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using Xunit;

namespace SelraNia.Server.Tests
{
	// A handler's numeric parameters (context.GetValue<long>): GetUserEmail gives the address of the asked user, not of the default -1.
	[Collection("Application")]
	public class UserEmailTests
	{
		[Fact]
		public void GetUserEmail_GivesTheAskedUsersAddress()
		{
			DashboardCall call = new DashboardCall { Email = "ann@example.com" };

			// UserID must be read as a number, because the default -1 would not find this user's
			// address.
			string answer = call.Run(new GetUserEmailHandler().HandleRequest, "Key=GetUserEmail&UserID=" + DashboardCall.UserID);

			Assert.Equal("ann@example.com", answer);
		}
	}
}
