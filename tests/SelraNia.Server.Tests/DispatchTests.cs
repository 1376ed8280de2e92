using System;
using System.Collections.Generic;
using System.Reflection;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using Xunit;

namespace SelraNia.Server.Tests
{
	// DataHandler.ashx dispatches on Key: every key FillHandlersDic registers has its handler, and the admin console's
	// start adds each admin handler under its class name less "Handler".
	public class DispatchTests
	{
		private static Dictionary<string, HandlerBase> Handlers()
		{
			return (Dictionary<string, HandlerBase>)typeof(DataHandler).GetField("HandlersDic", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		}

		private class AdminConsoleStart : AdminConsoleGlobal
		{
			public void Run()
			{
				Application_Start(this, EventArgs.Empty);
			}
		}

		[Fact]
		public void EveryRegisteredKey_HasItsHandler_AndTheAdminConsoleAddsItsOwn()
		{
			Dictionary<string, HandlerBase> handlers = Handlers();
			Assert.Equal(169, handlers.Count);
			Assert.All(handlers, pair => Assert.NotNull(pair.Value));
			Assert.IsType<GetUsersByIDsHandler>(handlers["GetUsersByIDs"]);
			Assert.IsType<DuplicateAttachmentslHandler>(handlers["DuplicateAttachments"]);
			Assert.False(handlers.ContainsKey("TransferUser"));

			new AdminConsoleStart().Run();

			Assert.True(DataHandler.IsAdminConsole);
			Assert.IsType<SelraNia.Server.HttpHandlers.AdminConsole.TransferUserHendler>(handlers["TransferUser"]);
			Assert.IsType<SelraNia.Server.HttpHandlers.AdminConsole.AdminLoginHandler>(handlers["AdminLogin"]);
			Assert.IsType<SelraNia.Server.HttpHandlers.AdminConsole.SendLogsHandler>(handlers["SendLogs"]);
			Assert.DoesNotContain(handlers.Keys, key => key.EndsWith("Handler", StringComparison.Ordinal) || key.EndsWith("Hendler", StringComparison.Ordinal));
		}
	}
}
