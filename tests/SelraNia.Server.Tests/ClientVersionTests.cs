using System.IO;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Server.Logic;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The web-access logic asks ClientCompatibility whether the calling client (its ClientVersion) is at least the
	// SupportedClientVersion setting; an older one is refused with OldClientVersion.
	[Collection("Application")]
	public class ClientVersionTests
	{
		private static LogicException Validate(string clientVersion)
		{
			// The log reads its file's path before any context is made, since the application
			// settings can't be read under a context made here.
			Log.GetLogPath();
			HttpContext.Current = new HttpContext(new HttpRequest("DataHandler.ashx", "http://server/DataHandler/DataHandler.ashx", "ClientVersion=" + clientVersion), new HttpResponse(TextWriter.Null));
			try
			{
				return (LogicException)ClientCompatibility.Instance.ValidateCurrent(false);
			}
			finally
			{
				// Cleared even when validation throws, so no later test in the collection runs
				// under this request.
				HttpContext.Current = null;
			}
		}

		[Fact]
		public void OlderClient_IsRefused_TheSupportedOneServed()
		{
			CachedSettings.With(() =>
			{
				// 9.1.9 is below the setting 9.2 and is refused; 9.2 itself, equal to the setting,
				// is served (no exception).
				Assert.Same(ServerErrorCodes.OldClientVersion, Validate("9.1.9").ErrorCode);
				Assert.Null(Validate("9.2"));
			}, "SupportedClientVersion", "9.2");
		}
	}
}
