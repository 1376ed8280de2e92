using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.AdminConsole;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using static SelraNia.Server.Common.StaticFields.StaticFields;
using StaticFields = SelraNia.Server.Common.StaticFields.StaticFields;

namespace SelraNia.Server.Tests
{
	// A dashboard or admin console call as DataHandler hands it to the handler of its key, behind its licence and token checks:
	// the thread's session is the token's user (5, "ann" as the web server authenticated him, in the principal caches, with
	// his Delegates), and the dashboard, web, dispatcher, user, template and lookup-table modals and the admin console's settings and
	// users, import, solutions and usage reports logic read and write through Db. What it replaces is put back when the call ends.
	public class DashboardCall
	{
		public const long UserID = 5;
		public const string LoginName = "ann";
		public readonly FakeDb Db = new FakeDb();
		public string Role = "User";
		public string Email;
		public HttpContext Context;
		// the admin console's licence logic, as it loads the main domain's ABLicense row (1, CORP) with no licence in it: its
		// licence unverified, every licence check refuses; the roles of the authorization store are User (3) and NotifyOnly
		public bool AdminLicence;
		// those the user acts for (UserType 1) and who act for him, as DASHGetDelegates would give them
		public List<DelegateItem> Delegates = new List<DelegateItem>();
		private readonly List<Action> restore = new List<Action>();

		// the handler DataHandler registers under key (some are internal)
		public static Action<HttpContext> Handler(string key)
		{
			var handlers = (Dictionary<string, SelraNia.Server.HttpHandlers.Dashboard.HandlerBase>)typeof(SelraNia.Server.HttpHandlers.Dashboard.DataHandler)
				.GetField("HandlersDic", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			return handlers[key].HandleRequest;
		}

		public string Run(Action<HttpContext> handler, string query, params string[] settings)
		{
			string answer = null;
			// the settings the licence and feature usage logic read as they start, at their defaults; feature usage is not logged
			// (its log is a stored procedure on a connection of its own)
			string[] defaults = { "ArchiveEnabled", "False", "LoginHeader", "", "DefaultCommandTimeout", "600", "ClearCacheTime", "24",
				"FeatureUsageIdleThreads", "10", "FeatureUsageQueueLength", "100", "FeatureUsageTimerPeriod", "60000", "EnableFeatureUsage", "False" };
			string[] all = new string[settings.Length + defaults.Length];
			defaults.CopyTo(all, 0);
			settings.CopyTo(all, defaults.Length);
			CachedSettings.With(() => answer = Run(handler, query), all);
			return answer;
		}

		private string Run(Action<HttpContext> handler, string query)
		{
			// Mono's System.Web can't read the application settings under a context made here: the log reads its file's first
			Log.GetLogPath();
			StringWriter output = new StringWriter();
			Context = new HttpContext(new HttpRequest("DataHandler.ashx", "http://server/DataHandler/DataHandler.ashx", query), new HttpResponse(output));
			Put(typeof(DashboardModal), "_modal", new Dashboard(Db));
			Put(typeof(WebModal), "_modal", new Web(Db));
			Put(typeof(WebModal), "_dispatcherModal", new Dispatcher(Db));
			Put(typeof(TemplateModal), "_Modal", new Template(Db));
			Put(typeof(InfluencingModal), "_Modal", new Influencing(Db));
			Put(typeof(AdminModal), "_settingsLogic", new Settings(Db));
			Put(typeof(AdminModal), "_usersLogic", new Users(Db));
			Put(typeof(AdminModal), "_importLogic", new Import(Db));
			Put(typeof(AdminModal), "_SolutionsLogic", new Solutions(Db));
			Put(typeof(AdminModal), "_reportsLogic", new UsageReports(Db));
			Put(typeof(UserModal), "_Modal", new People(Db));
			if (AdminLicence)
			{
				PutAdminLicence();
			}
			// the principal as its load leaves it: with the rights of its role, its work week and its delegates
			PrincipalItem principal = new PrincipalItem { PrincipalID = UserID, Role = Role, Lang = "en", Email = Email };
			new UsersLogic().SetRights(principal);
			principal.SetWorkWeek();
			Delegates.ForEach(d => (d.UserType == 1 ? principal.DelegatesOf : principal.MyDelegates).Add(d));
			ServerStaticFields.PrincipalDic[UserID] = principal;
			EntityBaseCache<PrincipalItem>.SaveItem(UserID, principal);
			EntityBaseCache<PrincipalItem>.SaveItem(LoginName, principal);
			EntityBaseCache<DelegateItem>.SaveItems(UserID, Delegates);
			CommonSessionInfo.SetThreadSession(new CommonSessionInfo(UserID, UserID));
			// DataHandler hands the request's parameters to the thread: the user the web server authenticated (AUTH_USER)
			LocalDataStoreSlot contextParams = Thread.GetNamedDataSlot("HttpContextParams");
			object paramsBefore = Thread.GetData(contextParams);
			HttpContextUtils.SetHttpContextDataToCurrentThread(new Dictionary<string, object> { { "AUTH_USER", LoginName } });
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
				EntityBaseCache<PrincipalItem>.RemoveItem(UserID);
				EntityBaseCache<PrincipalItem>.RemoveItem(LoginName);
				Thread.SetData(contextParams, paramsBefore);
				EntityBaseCache<DelegateItem>.RemoveItems(UserID);
				restore.ForEach(put => put());
				restore.Clear();
			}
		}

		// the admin static fields the licence fills start empty for the call (the roles' existing counts not read) and are put back
		private void PutAdminLicence()
		{
			object staticFields = typeof(StaticFields).GetProperty("Instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			FieldInfo adminFields = typeof(StaticFields).GetField("adminStaticFields", BindingFlags.NonPublic | BindingFlags.Instance);
			object adminBefore = adminFields.GetValue(staticFields);
			adminFields.SetValue(staticFields, new StaticFields.AdminStaticFieldsClass { LoadExisting = false });
			restore.Add(() => adminFields.SetValue(staticFields, adminBefore));
			Put(typeof(UsersLogic), "userRoles", new List<IDNameItem> { new IDNameItem { ID = 3, Name = "User" }, new IDNameItem { ID = -2, Name = "NotifyOnly" } });
			Put(typeof(AdminModal), "_licenseLogic", new Licence());
		}

		private void Put(Type holder, string name, object value)
		{
			FieldInfo field = holder.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
			PropertyInfo property = field == null ? holder.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) : null;
			object old = field != null ? field.GetValue(null) : property.GetValue(null);
			Action<object> set = v => { if (field != null) field.SetValue(null, v); else property.SetValue(null, v); };
			set(value);
			restore.Add(() => set(old));
		}

		private class Dashboard : ServerDashboardModal
		{
			private readonly FakeDb db;
			public Dashboard(FakeDb db) { this.db = db; }
			public override global::NPoco.Database GetDB(bool isDirtyRead = false, bool isLogEnabled = true) { return db.NPocoDatabase(); }
		}

		private class Web : ServerWebModal
		{
			private readonly FakeDb db;
			public Web(FakeDb db) { this.db = db; }
			public override global::NPoco.Database GetDB(bool isDirtyRead = false, bool isLogEnabled = true) { return db.NPocoDatabase(); }
		}

		private class Dispatcher : DispatcherModal
		{
			private readonly FakeDb db;
			public Dispatcher(FakeDb db) { this.db = db; }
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

		private class Users : UsersLogic
		{
			private readonly FakeDb db;
			public Users(FakeDb db) { this.db = db; }
			public override global::NPoco.Database GetDB(bool isDirtyRead = false, bool isLogEnabled = true) { return db.NPocoDatabase(); }
		}

		private class Licence : LicenseLogic
		{
			// set before LicenseLogic's constructor loads the licence through it
			private readonly FakeDb db = LicenceDb();
			public override global::NPoco.Database GetDB(bool isDirtyRead = false, bool isLogEnabled = true) { return db.NPocoDatabase(); }

			private static FakeDb LicenceDb()
			{
				FakeDb db = new FakeDb();
				db.Answer(FakeDb.Rows("SubDomainID,DomainName,IsSubDomain,License", new object[] { 1, "CORP", "False", "" }));
				return db;
			}
		}

		private class Import : ImportLogic
		{
			private readonly FakeDb db;
			public Import(FakeDb db) { this.db = db; }
			public override global::NPoco.Database GetDB(bool isDirtyRead = false, bool isLogEnabled = true) { return db.NPocoDatabase(); }
		}

		private class Solutions : SolutionsLogic
		{
			private readonly FakeDb db;
			public Solutions(FakeDb db) { this.db = db; }
			public override global::NPoco.Database GetDB(bool isDirtyRead = false, bool isLogEnabled = true) { return db.NPocoDatabase(); }
		}

		private class UsageReports : UsageReportsLogic
		{
			private readonly FakeDb db;
			public UsageReports(FakeDb db) { this.db = db; }
			public override global::NPoco.Database GetDB(bool isDirtyRead = false, bool isLogEnabled = true) { return db.NPocoDatabase(); }
		}

		private class People : UserModal
		{
			private readonly FakeDb db;
			public People(FakeDb db) { this.db = db; }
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
