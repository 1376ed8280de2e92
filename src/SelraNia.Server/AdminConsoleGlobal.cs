using System;
using System.Linq;
using System.Reflection;
using Microsoft.AspNet.SignalR;
using SelraNia.Common.Logging;
using SelraNia.Server.AdminConsole.SignalR;
using SelraNia.Server.HttpHandlers.Dashboard;

namespace SelraNia.Server
{
	// The admin console's start (web/AB/AdminConsole/Global.asax, the application at /AB/AdminConsole/): the same
	// DataHandler, with every admin handler registered under its class name less "Handler" (TransferUserHendler as
	// TransferUser); where the dashboard has a handler of the same key, the admin handler answers here (DataHandler.Add).
	// The jobs run in the jobs host (src/SelraNia.Jobs), not in a web application.
	public class AdminConsoleGlobal : Global
	{
		protected override void Application_Start(object sender, EventArgs e)
		{
			// The admin hub (its clients at AdminConsole/signalr, AbHubProxy); a user is the logged-on administrator.
			Start("AbHub", () =>
			{
				GlobalHost.DependencyResolver.Register(typeof(IUserIdProvider), () => new CustomUserIdProvider());
				GlobalHost.ConnectionManager.GetHubContext<AbHub>();
			});

			Start("Admin handlers", RegisterAdminHandlers);
		}

		private static void RegisterAdminHandlers()
		{
			DataHandler.IsAdminConsole = true;
			Type[] types;
			try
			{
				types = typeof(HandlerBase).Assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException ex)
			{
				Log.ServerLog.Error("AdminConsoleGlobal: some types could not be loaded", ex);
				types = ex.Types.Where(t => t != null).ToArray();
			}
			var handlers = types.Where(t => t.Namespace == "SelraNia.Server.HttpHandlers.AdminConsole" && !t.IsAbstract && typeof(HandlerBase).IsAssignableFrom(t));
			foreach (Type type in handlers)
			{
				// "Handler" and the misspelt "Hendler" are both 7 letters long
				string key = type.Name.Substring(0, type.Name.Length - "Handler".Length);
				try
				{
					DataHandler.Add(key, (HandlerBase)Activator.CreateInstance(type));
				}
				catch (Exception ex)
				{
					Log.ServerLog.Error("AdminConsoleGlobal: admin handler " + type.Name + " could not be registered", ex);
				}
			}
		}
	}
}
