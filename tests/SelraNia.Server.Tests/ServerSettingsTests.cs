/*
 * Checks that GetSettingsHandler runs AdminGetSettings only while AdminStaticFields.Settings is
 * empty, then serves the list it keeps.
 */
using SelraNia.Server.HttpHandlers.AdminConsole;
using Xunit;
using static SelraNia.Server.Common.StaticFields.StaticFields;

namespace SelraNia.Server.Tests
{
	// The admin console's settings page (GetSettings) shows the server's settings as AdminGetSettings gives them, read once.
	[Collection("Application")]
	public class ServerSettingsTests
	{
		[Fact]
		public void GetSettings_ShowsTheStoredSettings()
		{
			DashboardCall call = new DashboardCall { Role = "Admin" };
			call.Db.Answer(FakeDb.Rows("SettingKey,SettingValue", new object[] { "AutoRefreshTime", "5" }, new object[] { "SupportEmail", "it@example.com" }));
			var before = AdminStaticFields.Settings;
			// Emptying the shared list makes the first call query; the finally block puts the old
			// list back for the other Application tests.
			AdminStaticFields.Settings = null;
			string answer, again;
			try
			{
				answer = call.Run(new GetSettingsHandler().HandleRequest, "Key=GetSettings");
				// This call must come from the kept list, so only one command may be recorded.
				again = call.Run(new GetSettingsHandler().HandleRequest, "Key=GetSettings");
			}
			finally
			{
				AdminStaticFields.Settings = before;
			}

			Assert.Equal("exec dbo.AdminGetSettings", Assert.Single(call.Db.Commands).Trim());
			// Rows keep the order the fake database gave them.
			Assert.Equal("[{\"SettingKey\":\"AutoRefreshTime\",\"SettingValue\":\"5\"},{\"SettingKey\":\"SupportEmail\",\"SettingValue\":\"it@example.com\"}]", answer);
			Assert.Equal(answer, again);
		}
	}
}
