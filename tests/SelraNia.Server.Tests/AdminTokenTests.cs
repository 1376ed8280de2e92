/*
 * Makes a token under the secret "s3" and sends it to CompareTokenHandler twice. With the same
 * secret in the settings the handler answers true. With a different secret it throws a
 * LogicException carrying ServerErrorCodes.InvalidParameter.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.HttpHandlers.AdminConsole;
using Xunit;

namespace SelraNia.Server.Tests
{
	// An administrator proves the day's token support gave him (CompareToken) before the guarded admin actions.
	[Collection("Application")]
	public class AdminTokenTests
	{
		[Fact]
		public void CompareToken_AcceptsTheDaysToken_RefusesAnother()
		{
			DashboardCall call = new DashboardCall { Role = "Admin" };
			string token = null;
			// CachedSettings puts the settings back after the call, so each Run below sets the
			// secret the handler compares against.
			CachedSettings.With(() => token = TokenHelper.GenerateToken(), "AdminTokenSecret", "s3");

			string accepted = call.Run(new CompareTokenHandler().HandleRequest, "Key=CompareToken&Token=" + token, "AdminTokenSecret", "s3");
			LogicException refused = Assert.Throws<LogicException>(() => call.Run(new CompareTokenHandler().HandleRequest, "Key=CompareToken&Token=" + token, "AdminTokenSecret", "other"));

			Assert.Contains("true", accepted);
			Assert.Same(ServerErrorCodes.InvalidParameter, refused.ErrorCode);
		}
	}
}
