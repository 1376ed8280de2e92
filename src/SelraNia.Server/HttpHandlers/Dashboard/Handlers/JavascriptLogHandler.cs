/*
 * Accepts a client-side log and decodes it from Base64 to UTF-8 text when possible. It writes the
 * log to the server log at error level and always answers with JSON Success true.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers;
 using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Linq;
using System.Text;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class JavascriptLogHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			var log = context.GetValue("Log", "");

			//getting the log from the client is always base64
			try
			{
				// If decoding fails, log keeps its raw request value, and that raw text is what
				// the error entry below records.
				var logBytes = Convert.FromBase64String(log);
				log = System.Text.Encoding.UTF8.GetString(logBytes);
			}
			catch (Exception ex)
			{
				//wasn't base64 encoded
				Log.ServerLog.Warn("Error in JavascriptLogHandler convert from base64 log:" + log, ex);
			}


			Log.ServerLog.Error("Javascript Log: " + log);



			var result = new { Success = true };

			string response = result.ToJSON();

			context.Write(response);
		}
	}
}
