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
		/// <summary>
		/// This is the dispatcher's own static map, read by reflection; changes made through it
		/// reach DataHandler.
		/// </summary>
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
			// The number of keys FillHandlersDic registers; it changes with each key added or
			// removed there.
			Assert.Equal(169, handlers.Count);
			Assert.All(handlers, pair => Assert.NotNull(pair.Value));
			Assert.IsType<GetUsersByIDsHandler>(handlers["GetUsersByIDs"]);
			// The class name is taken as it stands; only the key matters to dispatch.
			Assert.IsType<DuplicateAttachmentslHandler>(handlers["DuplicateAttachments"]);
			Assert.False(handlers.ContainsKey("TransferUser"));

			// the admin console's start changes the process's dispatcher: put back as it was when the test ends
			Dictionary<string, HandlerBase> before = new Dictionary<string, HandlerBase>(handlers, handlers.Comparer);
			bool wasAdminConsole = DataHandler.IsAdminConsole;
			try
			{
				new AdminConsoleStart().Run();

				Assert.True(DataHandler.IsAdminConsole);
				Assert.IsType<SelraNia.Server.HttpHandlers.AdminConsole.TransferUserHendler>(handlers["TransferUser"]);
				Assert.IsType<SelraNia.Server.HttpHandlers.AdminConsole.AdminLoginHandler>(handlers["AdminLogin"]);
				Assert.IsType<SelraNia.Server.HttpHandlers.AdminConsole.SendLogsHandler>(handlers["SendLogs"]);
				// Suffix "Hendler" is stripped as well as "Handler": TransferUserHendler is keyed
				// as TransferUser.
				Assert.DoesNotContain(handlers.Keys, key => key.EndsWith("Handler", StringComparison.Ordinal) || key.EndsWith("Hendler", StringComparison.Ordinal));
			}
			finally
			{
				DataHandler.IsAdminConsole = wasAdminConsole;
				// The map is refilled in place, not replaced, because DataHandler holds this very
				// instance.
				handlers.Clear();
				foreach (KeyValuePair<string, HandlerBase> pair in before)
				{
					handlers.Add(pair.Key, pair.Value);
				}
			}
		}
	}
}
