using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.AdminConsole;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using static SelraNia.Server.Common.StaticFields.StaticFields;

namespace SelraNia.Server.Tests
{
	// A dashboard or admin console call as DataHandler hands it to the handler of its key, behind its licence and token checks:
	// the thread's session is the token's user (5, in the principal cache), and the web, template and lookup-table modals and
	// the admin console's settings read and write through Db. What it replaces is put back when the call ends.
	public class DashboardCall
	{
		public const long UserID = 5;
		public readonly FakeDb Db = new FakeDb();
		public string Role = "User";
		public HttpContext Context;
		private readonly List<Action> restore = new List<Action>();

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
			// Mono's System.Web can't read the application settings under a context made here: the log reads its file's first
			Log.GetLogPath();
			StringWriter output = new StringWriter();
			Context = new HttpContext(new HttpRequest("DataHandler.ashx", "http://server/DataHandler/DataHandler.ashx", query), new HttpResponse(output));
			Put(typeof(WebModal), "_modal", new Web(Db));
			Put(typeof(TemplateModal), "_Modal", new Template(Db));
			Put(typeof(InfluencingModal), "_Modal", new Influencing(Db));
			Put(typeof(AdminModal), "_settingsLogic", new Settings(Db));
			// the principal as its load leaves it: with the rights of its role
			PrincipalItem principal = new PrincipalItem { PrincipalID = UserID, Role = Role, Lang = "en" };
			new UsersLogic().SetRights(principal);
			ServerStaticFields.PrincipalDic[UserID] = principal;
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
				restore.ForEach(put => put());
				restore.Clear();
			}
		}

		private void Put(Type holder, string name, object value)
		{
			FieldInfo field = holder.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
			PropertyInfo property = field == null ? holder.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Static) : null;
			object old = field != null ? field.GetValue(null) : property.GetValue(null);
			Action<object> set = v => { if (field != null) field.SetValue(null, v); else property.SetValue(null, v); };
			set(value);
			restore.Add(() => set(old));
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

		private class Influencing : InfluencingModal
		{
			private readonly FakeDb db;
			public Influencing(FakeDb db) { this.db = db; }
			public override global::NPoco.Database GetDB(bool isDirtyRead = false, bool isLogEnabled = true) { return db.NPocoDatabase(); }
		}

		private class Settings : SettingsLogic
		{
			private readonly FakeDb db;
			public Settings(FakeDb db) { this.db = db; }
			public override global::NPoco.Database GetDB(bool isDirtyRead = false, bool isLogEnabled = true) { return db.NPocoDatabase(); }
		}
	}
}
