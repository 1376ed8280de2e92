using System;
using System.Web;

namespace SelraNia.Server
{
	// The web application's start: web/Global.asax names this class.
	public class Global : HttpApplication
	{
		protected virtual void Application_Start(object sender, EventArgs e)
		{
		}
	}
}
