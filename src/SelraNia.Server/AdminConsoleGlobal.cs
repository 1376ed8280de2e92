using System;
using System.Linq;
using System.Web;
using SelraNia.Server.HttpHandlers.Dashboard;

namespace SelraNia.Server
{
	// The admin console's start (admin/Global.asax, the application at /AB/AdminConsole/): the same DataHandler,
	// with every admin handler registered under its class name less "Handler".
	public class AdminConsoleGlobal : Global
	{
		protected override void Application_Start(object sender, EventArgs e)
		{
			base.Application_Start(sender, e);
			DataHandler.IsAdminConsole = true;
			var handlers = typeof(HandlerBase).Assembly.GetTypes()
				.Where(t => t.Namespace == "SelraNia.Server.HttpHandlers.AdminConsole" && !t.IsAbstract && typeof(HandlerBase).IsAssignableFrom(t));
			foreach (Type type in handlers)
				DataHandler.Add(type.Name.Substring(0, type.Name.Length - "Handler".Length), (HandlerBase)Activator.CreateInstance(type));
		}
	}
}
