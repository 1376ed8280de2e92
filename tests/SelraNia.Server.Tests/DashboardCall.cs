using System;
using System.IO;
using System.Reflection;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using static SelraNia.Server.Common.StaticFields.StaticFields;

namespace SelraNia.Server.Tests
{
	// A dashboard call as DataHandler hands it to the handler of its key, behind its licence and token checks: the thread's
	// session is the token's user (5, in the principal cache), and the web and template modals read and write through Db.
	// What it replaces is put back when the call ends.
	public class DashboardCall
	{
		public const long UserID = 5;
		public readonly FakeDb Db = new FakeDb();
		public string Role = "User";
		public HttpContext Context;

		public string Run(Action<HttpContext> handler, string query, params string[] settings)
		{
			string answer = null;
			string[] all = new string[settings.Length + 4];
			new[] { "ArchiveEnabled", "False", "LoginHeader", "" }.CopyTo(all, 0);
			settings.CopyTo(all, 4);
			CachedSettings.With(() => answer = Run(handler, query), all);
			return answer;
		}

		private string Run(Action<HttpContext> handler, string query)
		{
			FieldInfo web = typeof(WebModal).GetField("_modal", BindingFlags.NonPublic | BindingFlags.Static);
			PropertyInfo template = typeof(TemplateModal).GetProperty("_Modal", BindingFlags.NonPublic | BindingFlags.Static);
			object oldWeb = web.GetValue(null), oldTemplate = template.GetValue(null);
			// Mono's System.Web can't read the application settings under a context made here: the log reads its file's first
			Log.GetLogPath();
			StringWriter output = new StringWriter();
			Context = new HttpContext(new HttpRequest("DataHandler.ashx", "http://server/DataHandler/DataHandler.ashx", query), new HttpResponse(output));
			web.SetValue(null, new Web(Db));
			template.SetValue(null, new Template(Db));
			ServerStaticFields.PrincipalDic[UserID] = new PrincipalItem { PrincipalID = UserID, Role = Role, Lang = "en" };
			CommonSessionInfo.SetThreadSession(new CommonSessionInfo(UserID, UserID));
			HttpContext.Current = Context;
			try
			{
				handler(Context);
				return output.ToString();
			}
			finally
			{
				HttpContext.Current = null;
				CommonSessionInfo.SetThreadSession(null);
				ServerStaticFields.PrincipalDic.Remove(UserID);
				web.SetValue(null, oldWeb);
				template.SetValue(null, oldTemplate);
			}
		}

		private class Web : ServerWebModal
		{
			private readonly FakeDb db;
			public Web(FakeDb db) { this.db = db; }
			public override global::NPoco.Database GetDB(bool isDirtyRead = false, bool isLogEnabled = true) { return db.NPocoDatabase(); }
		}

		private class Template : TemplateModal
		{
			private readonly FakeDb db;
			public Template(FakeDb db) { this.db = db; }
			public override global::NPoco.Database GetDB(bool isDirtyRead = false, bool isLogEnabled = true) { return db.NPocoDatabase(); }
		}
	}
}
