using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using NPOI.XSSF.UserModel;
using SelraNia.Common.Cache;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Server.AdminConsole;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Jobs that throw before the database when a data class doesn't fit what its callers do with it.
	[Collection("Application")]
	public class DataClassesTests
	{
		// the handler with no current HttpContext: Mono's System.Web can't read the configuration (XML readers', MemoryCache's) under one made here
		private static Action<HttpContext> Outside(Action<HttpContext> handler)
		{
			return context => { HttpContext.Current = null; handler(context); };
		}

		// SaveTemplate always writes the creator's right beside the given ones: ABTemplateRights gets TemplateID, PrincipalID,
		// AccessRight only, as the insert names them (the save goes on to the principal cache, which needs SQL Server).
		[Fact]
		public void SaveTemplate_WritesItsRightsWithTheThreeColumns()
		{
			DashboardCall call = new DashboardCall { Role = "Admin" };
			call.Db.Answer(FakeDb.Rows("TemplateID"));

			Record.Exception(() => call.Run(Outside(DashboardCall.Handler("SaveTemplate")), "Key=SaveTemplate&PrincipalID=5&Template=" + Uri.EscapeDataString(
				"{\"TemplateID\":-1,\"Name\":\"Order\",\"DocType\":1,\"Active\":true,\"Workflow\":{\"WfField\":0},\"TemplateRights\":[{\"PrincipalID\":7,\"PrincipalName\":\"Bob\",\"AccessRight\":2,\"IsNew\":true}]}"),
				"EnableFeatureUsage", "False", "FeatureUsageIdleThreads", "10", "FeatureUsageQueueLength", "100", "FeatureUsageTimerPeriod", "60000"));

			Assert.Equal(new[] { "([AccessRight],[PrincipalID],[TemplateID]) VALUES (2,7,0)", "([AccessRight],[PrincipalID],[TemplateID]) VALUES (1,5,0)" },
				call.Db.Commands.Where(c => c.StartsWith("INSERT INTO [ABTemplateRights] ")).Select(c => c.Substring(31)));
		}

		// The form designer imports a list's values from a workbook's one column (a title row, then the values).
		[Fact]
		public void ImportValuesFromExcel_ReadsTheWorkbooksValues()
		{
			XSSFWorkbook workbook = new XSSFWorkbook();
			string[] cells = { "Colour", "Red", "Blue", "" };
			NPOI.SS.UserModel.ISheet sheet = workbook.CreateSheet();
			for (int i = 0; i < cells.Length; i++)
				sheet.CreateRow(i).CreateCell(0).SetCellValue(cells[i]);
			MemoryStream file = new MemoryStream();
			workbook.Write(file);
			byte[] bytes = file.ToArray();
			string buffer = "{" + string.Join(",", bytes.Select((b, i) => "\"" + i + "\":" + b)) + "}";
			DashboardCall call = new DashboardCall();
			FieldInfo import = typeof(AdminModal).GetField("_importLogic", BindingFlags.NonPublic | BindingFlags.Static);
			object before = import.GetValue(null);
			import.SetValue(null, new Import(call.Db));
			string answer;
			try
			{
				answer = call.Run(Outside(DashboardCall.Handler("ImportValuesFromExcel")), "Key=ImportValuesFromExcel&fieldID=12&fileName=colours.xlsx&allowedFileExtensions="
					+ Uri.EscapeDataString("[\".xlsx\"]") + "&arrayBuffer=" + Uri.EscapeDataString(buffer));
			}
			finally
			{
				import.SetValue(null, before);
			}

			Assert.Equal("SELECT * FROM ABLookupValues WHERE FieldID = 12", Assert.Single(call.Db.Commands));
			Assert.Contains("\"FieldID\":12,\"GridValue\":\"Red\"", answer);
			Assert.Contains("\"FieldID\":12,\"GridValue\":\"Blue\"", answer);
			Assert.Contains("\"Message\":\"\"", answer);
		}

		private class Import : ImportLogic
		{
			private readonly FakeDb db;
			public Import(FakeDb db) { this.db = db; }
			public override global::NPoco.Database GetDB(bool isDirtyRead = false, bool isLogEnabled = true) { return db.NPocoDatabase(); }
		}

		// A dispatcher's countdown comes as a number and goes on to DashSaveDispatcherSettings (DispatcherModal's own SqlConnection,
		// which stops here without a database).
		[Fact]
		public void SaveDispatcherSettings_TakesTheCountdown()
		{
			DashboardCall call = new DashboardCall();

			Exception error = Record.Exception(() => call.Run(DashboardCall.Handler("SaveDispatcherSettings"), "Key=SaveDispatcherSettings&Settings="
				+ Uri.EscapeDataString("{\"AutoRefreshRate\":30,\"NumberOfButtons\":4,\"VerificationCountdownTime\":10}")));

			Assert.Contains("ServerWebModal.GetConn", error.StackTrace);
		}

		// A "create from template" button's preset field values are read as FieldValue (their HTML decoded), then saved on
		// DispatcherModal's own SqlConnection.
		[Fact]
		public void SaveDispatcherButtons_WithPresetFieldValues()
		{
			DashboardCall call = new DashboardCall();

			Exception error = Record.Exception(() => call.Run(DashboardCall.Handler("SaveDispatcherButtons"), "Key=SaveDispatcherButtons&Buttons="
				+ Uri.EscapeDataString("[{\"ButtonIndex\":1,\"ButtonText\":\"New order\",\"ActionItem\":{\"TemplateID\":8,\"FieldsValues\":[{\"FieldID\":12,\"Value\":\"a &amp; b\"}]}}]")));

			Assert.Contains("ServerWebModal.GetConn", error.StackTrace);
		}

		// A browser's login cookie names a principal the database no longer has: DataHandler, handed the request as the web
		// server hands it (the dashboard at /AB/Dashboard), reads the principal as not found and goes on as for the anonymous
		// user, up to the licence check (in force); GetAllData, the handler it calls next, answers the anonymous user's data.
		[Fact]
		public void StaleLoginCookie_AnswersAsTheAnonymousUser()
		{
			DashboardCall call = new DashboardCall { AdminLicence = true };
			for (int i = 0; i < 4; i++)
			{
				call.Db.Answer(FakeDb.Rows("PrincipalID"));
				call.Db.Answer(FakeDb.Rows("Interface"));
			}
			StringWriter answer = new StringWriter();
			object appPath = AppDomain.CurrentDomain.GetData(".appVPath");
			try
			{
				call.Run(context =>
				{
					string code = (string)typeof(PrincipalInfo).GetMethod("GetCode", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
					HttpContext.Current = null;
					HttpContext host = new HttpContext(new HostRequest("Key=GetAllData", answer));
					host.Request.Cookies.Add(new HttpCookie("L", SelraNia.Mobile.WebLogic.Crypto.EncryptStringAES("7|||", code)));
					AppDomain.CurrentDomain.SetData(".appVPath", "/AB/Dashboard");
					HttpContext.Current = host;
					new DataHandler().ProcessRequest(host);
					host.Response.Write("\n");
					DashboardCall.Handler("GetAllData")(host);
					host.Response.Flush();
				}, "", "UseIpEncryption", "False", "UseSessionTokens", "False", "MaxCountGridItems", "200");
			}
			finally
			{
				AppDomain.CurrentDomain.SetData(".appVPath", appPath);
				SelraNia.Server.Common.StaticFields.StaticFields.ServerStaticFields.UserDic.Remove(7);
			}

			Assert.EndsWith("WHERE P.PrincipalID = 7 AND U.UserType = 10", call.Db.Commands[0].TrimEnd());
			string[] answers = answer.ToString().Split('\n');
			Assert.Equal("{\"Result\":\"License not valid\"}", answers[0]);
			Assert.Contains("\"PrincipalID\":-10", answers[1]);
		}

		// SendLogs falls back to the logs in MappedPathPrevLogs, which DataHandler takes from its request as
		// MapPath("../Logs") names them: for DataHandler/DataHandler.ashx, the Logs of the application's own folder.
		[Fact]
		public void SendLogsFallback_IsTheApplicationsLogs()
		{
			object appPath = AppDomain.CurrentDomain.GetData(".appVPath");
			Dictionary<string, object> contextParams = null;
			try
			{
				AppDomain.CurrentDomain.SetData(".appVPath", "/AB/Dashboard");
				HttpContext.Current = new HttpContext(new HostRequest("Key=SendLogs", TextWriter.Null));
				CachedSettings.With(() => contextParams = HttpContextUtils.CreateContextParamsFromHttpContextCurrent(), "LoginHeader", "");
			}
			finally
			{
				HttpContext.Current = null;
				AppDomain.CurrentDomain.SetData(".appVPath", appPath);
			}

			Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs"), contextParams["MappedPathPrevLogs"]);
		}

		// SaveItem keeps each recipient PrincipalCache finds, as given; only one it doesn't know is made a user (CreateUser). The
		// principal cache is the one CacheLogic builds (stamps validated), over principal 7 as EntityReader would read it.
		[Fact]
		public void SaveItem_KeepsARecipientFoundThroughPrincipalCache()
		{
			DashboardCall call = new DashboardCall();
			List<IDNameItemWithStatus> to = null;
			OverReader(PrincipalCache.Wrapper, new Principals(), () =>
				call.Run(context => to = new SelraNia.Server.Data.Dashboard.BusinessLogic.PublishItem().CreateUsersIfNotExsits(new List<IDNameItemWithStatus> { new IDNameItemWithStatus(7, "Bob") }, DashboardCall.UserID), "Key=SaveItem"));

			Assert.Equal(7, Assert.Single(to).ID);
			Assert.Empty(call.Db.Commands);
		}

		// Saving a new item split to its recipients (A6, HandleSpliltToRecipients): each recipient's copy of a sub item names that
		// recipient's copy as its parent (recipients 7 and 8 as PrincipalCache finds them, template 10 cached with the user's right).
		[Fact]
		public void NewItemSplitToRecipients_EachCopysSubItemNamesItsOwnCopy()
		{
			Item item = new Item(10) { DocID = -1, Reference = "P", Status = ItemStatus.Sent, TO = new List<IDNameItemWithStatus> { new IDNameItemWithStatus(7, "Bob"), new IDNameItemWithStatus(8, "Dan") } };
			item.SetProperty(ItemPropertiesEnum.SplitType, SplitItem.ItemToRecipients.ToString());
			Item subItem = new Item(10) { DocID = -2, Reference = "S", Status = ItemStatus.Sent, ParentItems = new List<ParentItem> { new ParentItem(item) } };
			object[] args = { 5L, item, new List<Item> { subItem }, new TemplatesFields(), null, -1L };
			EntityBaseCache<FullTemplate>.SaveItem(10L, new FullTemplate { TemplateRights = { new TemplateRight { PrincipalID = 5 } } });
			try
			{
				OverReader(PrincipalCache.Wrapper, new Principals(), () =>
					new DashboardCall().Run(c => typeof(ServerWebModal).GetMethod("HandleSpliltToRecipients", BindingFlags.NonPublic | BindingFlags.Instance)
						.Invoke(WebModal.Modal, args), "Key=SaveItem", "ItemsCachingTime", "720", "OrganizationalUnitFieldID", "-1"));
			}
			finally
			{
				EntityBaseCache<FullTemplate>.RemoveItem(10L);
			}

			List<Item> copies = (List<Item>)args[2];
			Assert.Equal(2, copies.Count);
			foreach (Item copy in copies)
				Assert.Equal(copy.DocID, Assert.Single(Assert.Single(copy.SubItems).ParentItems).DocID);
		}

		// A document's sender (From) gets a Users row with the job title of the user PrincipalCache finds (principal
		// 7 as EntityReader would read it), which is in the user's ABUsers record.
		[Fact]
		public void SetFromUser_GivesTheCachedUsersJobTitle()
		{
			CDocDataSet cDoc = new CDocDataSet();
			OverReader(PrincipalCache.Wrapper, new Principals(), () => SelraNia.Common.Helpers.CDocHelper.SetFromUser(cDoc, 7));

			Assert.Equal("Buyer", cDoc.Users.FindByPrincipalID(7).JobTitle);
		}

		// A sub item's update goes on to its parent task's server users (DistributionCollection, as DistributeParents adds it): a
		// group among the parent's owners (principal 20; 30 is a server user) is passed over, not taken for a user.
		[Fact]
		public void ChildUpdate_OfATaskSharedWithAGroup_IsDistributedToItsServerUser()
		{
			CommonSessionInfo.SetThreadSession(new CommonSessionInfo(5, 5));
			SelraNia.Server.Logic.DistributionCollection distribution = new SelraNia.Server.Logic.DistributionCollection();
			try
			{
				OverReader(PrincipalCache.Wrapper, new GroupAndServer(), () => OverReader(DocCache.Wrapper, new TaskOfGroupAndServer(), () =>
					distribution.Add(500, DistributionEventTypeEnum.Update, StatusEnum.InProgress, true)));
			}
			finally
			{
				CommonSessionInfo.SetThreadSession(null);
			}

			IDictionary<KeyValuePair<long, long>, SelraNia.Server.Logic.DistributionEventArgs> added = (IDictionary<KeyValuePair<long, long>, SelraNia.Server.Logic.DistributionEventArgs>)
				typeof(SelraNia.Server.Logic.DistributionCollection).GetField("dictionary", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(distribution);
			Assert.Equal(30, Assert.Single(added.Keys).Value);
		}

		// task 500 as EntityReader reads it, owned by group 20 and by user 30
		private class TaskOfGroupAndServer : IEntityReader
		{
			public void GetEntities(long accountID, long[] ids, DataSet ds)
			{
				ds.Tables["ABDocs"].Load(FakeDb.Rows("DocID,DocType,TStamp", new object[] { ids[0], (int)DocTypeEnum.Task, 1 }).CreateDataReader());
				ds.Tables["ABDocRights"].Load(FakeDb.Rows("DocID,PrincipalID,AccessRight", new object[] { ids[0], 20, (int)DocRightsEnum.Owner },
					new object[] { ids[0], 30, (int)DocRightsEnum.Owner }).CreateDataReader());
			}

			public EntityIDDataSet ValidateTimeStamps(long[] ids, DataSet ds)
			{
				EntityIDDataSet stamps = new EntityIDDataSet();
				stamps.IDS.AddIDSRow(ids[0], 1);
				return stamps;
			}
		}

		// ABPrincipals and ABUsers as EntityReader reads them: 20 a group, any other a server user
		private class GroupAndServer : IEntityReader
		{
			public void GetEntities(long accountID, long[] ids, DataSet ds)
			{
				ds.Tables[0].Rows.Add(ids[0], 1, ids[0] == 20 ? (int)PrincipalTypeEnum.Group : (int)PrincipalTypeEnum.User, "Principal " + ids[0]);
				if (ids[0] != 20)
					ds.Tables["ABUsers"].Rows.Add(ids[0], (int)UserTypesEnum.Server);
			}

			public EntityIDDataSet ValidateTimeStamps(long[] ids, DataSet ds)
			{
				EntityIDDataSet stamps = new EntityIDDataSet();
				stamps.IDS.AddIDSRow(ids[0], 1);
				return stamps;
			}
		}

		// An item with settings rows (ABDocSettings' UserID and AccountID, as the SQL reads them): the current account's
		// settings and ScheduledTo are its own row's (UserID = AccountID), not its delegate's (the doc cache as CacheLogic builds it).
		[Fact]
		public void CachedItem_GivesTheCurrentAccountsSettingsAndSchedule()
		{
			CommonSessionInfo.SetThreadSession(new CommonSessionInfo(5, 5));
			DocSetting settings = null;
			DateTime scheduledTo = default(DateTime);
			try
			{
				OverReader(DocCache.Wrapper, new Docs(), () =>
				{
					Doc doc = DocCache.GetDoc(400);
					settings = doc.DocSettings.CurrentUserSettings;
					scheduledTo = doc.ScheduledToUtc;
				});
			}
			finally
			{
				CommonSessionInfo.SetThreadSession(null);
			}

			Assert.True(settings.IsDirty);
			Assert.Equal(new DateTime(2027, 1, 4, 9, 0, 0), scheduledTo);
		}

		// the wrapper's cache as CacheLogic builds it (stamps validated), over reader, while call runs; put back after
		private static void OverReader<TData, TEntity>(EntityCacheWrapper<TData, TEntity> wrapper, IEntityReader reader, Action call) where TData : DataSet, new() where TEntity : Entity
		{
			FieldInfo cache = typeof(EntityCacheWrapper<TData, TEntity>).GetField("accountCache", BindingFlags.NonPublic | BindingFlags.Instance);
			object before = cache.GetValue(wrapper);
			cache.SetValue(wrapper, new Lazy<EntityCache<TData>>(() => new EntityCache<TData>(0, 1000, 5, 10, reader, null, new NullCacheStorage(), true)));
			try
			{
				call();
			}
			finally
			{
				cache.SetValue(wrapper, before);
			}
		}

		// ABDocs and ABDocSettings as EntityReader reads them (each table's SELECT *, by column name): the item asked for, stamp 1,
		// with account 5's own settings row and its delegate 6's
		private class Docs : IEntityReader
		{
			public void GetEntities(long accountID, long[] ids, DataSet ds)
			{
				ds.Tables["ABDocs"].Load(FakeDb.Rows("DocID,TStamp", new object[] { ids[0], 1 }).CreateDataReader());
				ds.Tables["ABDocSettings"].Load(FakeDb.Rows("DocID,UserID,AccountID,IsDirty,ScheduledTo",
					new object[] { ids[0], 5, 5, true, "2027-01-04T09:00:00" }, new object[] { ids[0], 6, 5, false, "2027-02-01T09:00:00" }).CreateDataReader());
			}

			public EntityIDDataSet ValidateTimeStamps(long[] ids, DataSet ds)
			{
				EntityIDDataSet stamps = new EntityIDDataSet();
				stamps.IDS.AddIDSRow(ids[0], 1);
				return stamps;
			}
		}

		// ABPrincipals (and ABUsers, when the data set reads it) as EntityReader reads them: the user asked for, stamp 1
		private class Principals : IEntityReader
		{
			public void GetEntities(long accountID, long[] ids, DataSet ds)
			{
				ds.Tables[0].Rows.Add(ids[0], 1, 1, "Bob");
				if (ds.Tables.Contains("ABUsers"))
					ds.Tables["ABUsers"].Rows.Add(ids[0], 10, 2, "Buyer", "Purchasing");
			}

			public EntityIDDataSet ValidateTimeStamps(long[] ids, DataSet ds)
			{
				EntityIDDataSet stamps = new EntityIDDataSet();
				stamps.IDS.AddIDSRow(ids[0], 1);
				return stamps;
			}
		}

		// the request as the web server hands it to the dashboard application (the handler's path whole, no path info)
		private class HostRequest : SimpleWorkerRequest
		{
			public HostRequest(string query, TextWriter output) : base("/AB/Dashboard", AppDomain.CurrentDomain.BaseDirectory, "DataHandler/DataHandler.ashx", query, output) { }
			public override string GetFilePath() { return "/AB/Dashboard/DataHandler/DataHandler.ashx"; }
			public override string GetPathInfo() { return ""; }
			public override string MapPath(string virtualPath) { return Path.Combine(GetAppPathTranslated(), virtualPath.Substring(GetAppPath().Length).TrimStart('/')); }
		}
	}
}
