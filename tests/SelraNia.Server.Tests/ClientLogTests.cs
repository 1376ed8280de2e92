using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using SelraNia.Shared.Web.Common.Entities;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The web client's errors (DataHandler key JavascriptLog) reach the server log; a user's client log (SendClientLogToSystem)
	// goes to the system's address as an alert from the user, read by his ID.
	[Collection("Application")]
	public class ClientLogTests
	{
		[Fact]
		public void JavascriptLog_WritesTheClientsErrorToTheServerLog()
		{
			string path = Path.Combine(Path.GetTempPath(), "selrania-test-" + Guid.NewGuid().ToString("N") + ".log");
			// The client sends its log as base64-encoded UTF-8, so non-ASCII text arrives intact.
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

		// The principal read by ID (NPoco) takes its text signature as it is and its role's roles from the authorization store.
		[Fact]
		public void SendClientLogToSystem_ReadsTheUserWithHisSignatureAndRoles()
		{
			DashboardCall call = new DashboardCall();
			// RoleID 4713 leads to the role query below, which is answered with the role of that
			// ID.
			call.Db.Answer(FakeDb.Rows("PrincipalID,PrincipalName,LoginName,Email,Role,Signature,RoleID,SubDomainID",
				new object[] { 9, "Dana", "dana", "dana@example.com", "Pro", "Regards, Dana", 4713, -1 }));
			call.Db.Answer(FakeDb.Rows("ID,Name", new object[] { 4713, "Pro" }));
			// his delegates (read through SqlClient) as their cache holds them
			EntityBaseCache<DelegateItem>.SaveItems(9L, new List<DelegateItem>());
			try
			{
				call.Run(new SendClientLogToSystemHandler().HandleRequest, "Key=SendClientLogToSystem&PrincipalID=9&LogFile=" + Convert.ToBase64String(new byte[] { 1, 2 }), "SystemEmail", "support@example.com");

				// Only principals of UserType 10 are read by this ID.
				Assert.EndsWith("WHERE P.PrincipalID = 9 AND U.UserType = 10", call.Db.Commands[0].Trim());
				Assert.StartsWith("WITH R (ItemId) AS", call.Db.Commands[1]);
				Assert.Contains("SELECT CAST(4713 AS INT)", call.Db.Commands[1]);
				// The read principal is left in the cache and removed again below.
				PrincipalItem read = EntityBaseCache<PrincipalItem>.GetItem(9L);
				Assert.Equal("Regards, Dana", read.Signature);
				Assert.Equal("Pro", Assert.Single(read.Roles).Name);
			}
			finally
			{
				EntityBaseCache<PrincipalItem>.RemoveItem(9L);
				EntityBaseCache<DelegateItem>.RemoveItems(9L);
			}
		}
	}
}
