using System;
using System.IO;
using System.Text;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The web client's errors (DataHandler key JavascriptLog) reach the server log.
	[Collection("Application")]
	public class ClientLogTests
	{
		[Fact]
		public void JavascriptLog_WritesTheClientsErrorToTheServerLog()
		{
			string path = Path.Combine(Path.GetTempPath(), "selrania-test-" + Guid.NewGuid().ToString("N") + ".log");
			string log = Convert.ToBase64String(Encoding.UTF8.GetBytes("TypeError: grid is undefined (שגיאה)"));
			StringWriter response = new StringWriter();
			HttpContext context = new HttpContext(
				new HttpRequest("DataHandler.ashx", "http://server/DataHandler/DataHandler.ashx", "Key=JavascriptLog&Log=" + HttpUtility.UrlEncode(log)),
				new HttpResponse(response));
			Log.SetLogPath(path);
			try
			{
				new JavascriptLogHandler().HandleRequest(context);

				Assert.Equal("{\"Success\":true}", response.ToString());
				Assert.Contains("Javascript Log: TypeError: grid is undefined (שגיאה)", File.ReadAllText(path));
			}
			finally
			{
				Log.SetLogPath(null);
				File.Delete(path);
			}
		}
	}
}
