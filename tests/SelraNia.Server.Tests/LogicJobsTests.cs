using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Web;
using SelraNia.Common.ABQL;
using SelraNia.Common.Cache;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DataSets;
using SelraNia.Common.Search;
using SelraNia.Common.Types;
using SelraNia.Server.Calculations;
using SelraNia.Server.Common.Helpers;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Formulas over related items and non-field bookmarks (A6), a task's preview (C2), a search on due date (A22, C5),
	// the entity caches' TStamp check (A6, A7, A14) and the principal keys of EntityBaseCache (A1).
	public class LogicJobsTests
	{
		// [ABR_11_7]: field 11 is a link field naming the related items (ext|docID||...); 7 is read from each of them.
		[Fact]
		public void CalculatedField_SumsARelatedItemsFieldThroughALinkField()
		{
			Item order = new Item(10) { DocID = 100 };
			order.FieldsValues.Add(new FieldValue { FieldID = 11, Value = "A-1|200||A-2|201" });
			foreach (long docID in new long[] { 200, 201 })
			{
				Item related = new Item(10) { DocID = docID, ItemUserInfo = new List<ItemUserInfo> { new ItemUserInfo { PrincipalID = 1 } } };
				related.FieldsValues.Add(new FieldValue { FieldID = 7, Value = docID == 200 ? "2.5" : "4" });
				EntityBaseCache<Item>.SaveItem(docID, related);
			}
			string value = null;
			HashSet<long> calcFieldsSet = null;
			bool hasExternalOperand = false;
			WithTemplates(() => new DashboardCall().Run(c => value = new CalculatedFieldsLogic(new TemplatesFields(), null, null, false, null).GetCalculatedValue(5, 9,
				order, "SUM([ABR_11_7]) + COUNT(7, ABR_11)", new Dictionary<long, Field>(), new Dictionary<string, FieldsRelation>(), ref calcFieldsSet,
				new Dictionary<long, Item> { { 100, order } }, ref hasExternalOperand), "", Settings));
			EntityBaseCache<Item>.RemoveItem(200L);
			EntityBaseCache<Item>.RemoveItem(201L);

			Assert.Equal("8.5", value);
		}

		[Fact]
		public void CalculateFieldValue_ResolvesTheSubjectBookmark()
		{
			string query = "Item=" + HttpUtility.UrlEncode("{\"DocID\":100,\"Subject\":\"Budget\",\"Template\":{\"ID\":10}}") + "&FieldID=9"
				+ "&CalculatedFieldsDic=" + HttpUtility.UrlEncode("[{\"FieldID\":9}]")
				+ "&CalculatedFieldRelations=" + HttpUtility.UrlEncode("[{\"TemplateID\":10,\"FieldID\":9,\"Formula\":\"[AB_Subject] & ' 2024'\"}]");

			string answer = null;
			WithTemplates(() => answer = new DashboardCall().Run(DashboardCall.Handler("CalculateFieldValue"), query, Settings));

			Assert.Equal("\"Budget 2024\"", answer);
		}

		// A new item's calculated field (A6) with [AB_CreationDate]: the item is not yet created, so the bookmark reads as empty.
		[Fact]
		public void CalculateFieldValue_CreationDateOfANewItem_IsEmpty()
		{
			string query = "Item=" + HttpUtility.UrlEncode("{\"DocID\":-1,\"Subject\":\"Budget\",\"From\":{\"ID\":9,\"Name\":\"Dana\"},\"Template\":{\"ID\":10}}") + "&FieldID=9"
				+ "&CalculatedFieldsDic=" + HttpUtility.UrlEncode("[{\"FieldID\":9}]")
				+ "&CalculatedFieldRelations=" + HttpUtility.UrlEncode("[{\"TemplateID\":10,\"FieldID\":9,\"Formula\":\"[AB_Subject] & [AB_CreationDate]\"}]");
			// its creator Dana (9), as GetPrincipal caches her, with her date format and no delegates
			EntityBaseCache<PrincipalItem>.SaveItem(9L, new PrincipalItem { PrincipalID = 9, DateFormat = "dd/MM/yyyy" });
			EntityBaseCache<DelegateItem>.SaveItems(9L, new List<DelegateItem>());

			string answer = null;
			try
			{
				WithTemplates(() => answer = new DashboardCall().Run(DashboardCall.Handler("CalculateFieldValue"), query, Settings));
			}
			finally
			{
				EntityBaseCache<PrincipalItem>.RemoveItem(9L);
				EntityBaseCache<DelegateItem>.RemoveItems(9L);
			}

			Assert.Equal("\"Budget\"", answer);
		}

		// The Docs columns Recipients and CCList are filled for meetings only: a task's TO and CC are its Rights rows.
		[Fact]
		public void TaskPreview_NamesItsRecipientsFromItsRights()
		{
			CDocDataSet data = TaskToDanaCCEli();

			string html = new CDocPreview().GetHtml(data);

			Assert.Contains("</th><td>Dana</td>", html);
			Assert.Contains("</th><td>Eli</td>", html);
		}

		// A recurring item's numerator (RecurrentItemJob) with the [AB_CC] bookmark takes the item's CC viewers (Right 3).
		[Fact]
		public void Numerator_CCBookmarkTakesTheCCViewers()
		{
			CTemplateDataset template = new CTemplateDataset();
			template.Tables["Fields"].Rows.Add(Row(template.Tables["Fields"], "FieldID", 11L, "IsNumerator", true));
			CDocDataSet data = TaskToDanaCCEli();
			data.Tables["CustomFields"].Rows.Add(Row(data.Tables["CustomFields"], "DocID", 100L, "FieldID", 11L, "FieldDataType", 100, "StringValue", "[AB_CC]-[NUMERATOR]"));

			CNumeratorHelper.Instance.ReplaceDocNumeratorBookmarks(ref data, null, template);

			Assert.Equal("Eli-[NUMERATOR]", data.CustomFields[0].StringValue);
		}

		// task 100 "Budget" with Dana (7) as its TO recipient (Right 2) and Eli (8) as its CC viewer (Right 3)
		private static CDocDataSet TaskToDanaCCEli()
		{
			CDocDataSet data = new CDocDataSet();
			data.EnforceConstraints = false;
			data.Tables["Docs"].Rows.Add(Row(data.Tables["Docs"], "DocID", 100L, "Subject", "Budget"));
			data.Tables["Users"].Rows.Add(Row(data.Tables["Users"], "PrincipalID", 7L, "PrincipalName", "Dana"));
			data.Tables["Users"].Rows.Add(Row(data.Tables["Users"], "PrincipalID", 8L, "PrincipalName", "Eli"));
			data.Tables["Rights"].Rows.Add(Row(data.Tables["Rights"], "PrincipalID", 7L, "Right", 2));
			data.Tables["Rights"].Rows.Add(Row(data.Tables["Rights"], "PrincipalID", 8L, "Right", 3));
			return data;
		}

		[Fact]
		public void SearchOnDueDate_ReadsTheTasksAndMeetingsDueDate()
		{
			string sql = new QueryParser("#UserID(5)\r\nDoc.DueDate = Today", CrossDataSearch.Personal, null).Parse();

			Assert.Contains("LEFT JOIN dbo.ABTasks T0 ON T0.DocID = D0.DocID LEFT JOIN dbo.ABMeetings M0 ON M0.DocID = D0.DocID", sql);
			Assert.Contains("CAST(CASE WHEN D0.DocType = 1 THEN T0.DueDate ELSE M0.DueDate END AS date) = CAST(GETDATE() AS date)", sql);
		}

		// The template cache as CacheLogic builds it (5 minutes, stamps validated) serves a template while its TStamp stands.
		[Fact]
		public void CachedTemplate_IsReReadAfterItsTStampChanged()
		{
			TemplatesTable db = new TemplatesTable();
			EntityCache<TemplateDataSet> cache = new EntityCache<TemplateDataSet>(0, 1000, 5, 10, db, null, new NullCacheStorage(), true);

			Assert.Equal("Form 1", cache.GetEntities(new long[] { 7 }).Tables[0].Rows[0]["Name"]);
			Assert.Equal("Form 1", cache.GetEntities(new long[] { 7 }).Tables[0].Rows[0]["Name"]);
			db.TStamp = 2;
			Assert.Equal("Form 2", cache.GetEntities(new long[] { 7 }).Tables[0].Rows[0]["Name"]);
			Assert.Equal(2, db.Reads);
		}

		// A save from another request drops the entry while its stamp is checked (UncacheTransactionEntities): the read answers what it took.
		[Fact]
		public void CachedTemplate_DroppedDuringItsTStampCheck_IsStillAnswered()
		{
			TemplatesTable db = new TemplatesTable();
			EntityCache<TemplateDataSet> cache = new EntityCache<TemplateDataSet>(0, 1000, 5, 10, db, null, new NullCacheStorage(), true);
			cache.GetEntities(new long[] { 7 });
			db.Validating = () => cache.Remove(7);

			Assert.Equal("Form 1", cache.GetEntities(new long[] { 7 }).Tables[0].Rows[0]["Name"]);
		}

		// A back-office book's sub item (not its first) is reset to Saved unless a parent sub item of it is in progress.
		[Fact]
		public void BackOfficeSubItem_UnderAnInProgressParent_KeepsItsStatus()
		{
			Item parent = new Item(10) { Reference = "P", Status = ItemStatus.InProgress };
			Item child = new Item(10) { Reference = "C", Status = ItemStatus.InProgress, ParentItems = new List<ParentItem> { new ParentItem(parent) } };

			new DashboardCall().Run(c => typeof(ServerWebModal).GetMethod("SetSubItemsStatus", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(WebModal.Modal, new object[] { new List<Item> { new Item(10) { Reference = "A" }, parent, child }, child }), "");

			Assert.Equal(ItemStatus.InProgress, child.Status);
		}

		// Saving a sent item split to its recipients (A6): an added recipient gets his own split copy (ServerWebModal's "active item").
		[Fact]
		public void SentItemSplitToRecipients_SplitsToAnAddedRecipient()
		{
			List<ItemUserInfo> users = new List<ItemUserInfo> { new ItemUserInfo { PrincipalID = 5 } };
			EntityBaseCache<Item>.SaveItem(300L, new Item(10) { DocID = 300, Status = ItemStatus.Sent, ItemUserInfo = users, TO = new List<IDNameItemWithStatus> { new IDNameItemWithStatus { ID = 7 } } });
			Item item = new Item(10) { DocID = 300, Status = ItemStatus.Sent, ItemUserInfo = users, TO = new List<IDNameItemWithStatus> { new IDNameItemWithStatus { ID = 7 }, new IDNameItemWithStatus { ID = 8 } } };
			item.SetProperty(ItemPropertiesEnum.SplitType, SplitItem.ItemToRecipients.ToString());
			object[] args = { 5L, item, new List<Item>(), new TemplatesFields(), null, -1L };
			WithTemplates(() => new DashboardCall().Run(c => typeof(ServerWebModal).GetMethod("HandleSpliltToRecipients", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(WebModal.Modal, args), "", Settings));
			EntityBaseCache<Item>.RemoveItem(300L);

			Assert.Equal(8, Assert.Single(Assert.Single((List<Item>)args[2]).TO).ID);
		}

		// A sub item added under a view's item (A8, C13: AddSubItemsToViewLogic's CreateNewItem, from the user, TO as the form names
		// it): under a parent without recipients and with no TO named, it is made from the user with no recipients.
		[Fact]
		public void NewSubItem_UnderAParentWithoutRecipients_IsMadeFromTheUser()
		{
			EntityBaseCache<Item>.SaveItem(300L, new Item(10) { DocID = 300, Status = ItemStatus.Sent, ItemUserInfo = new List<ItemUserInfo> { new ItemUserInfo { PrincipalID = 5 } } });
			Item newItem = null;
			WithTemplates(() => new DashboardCall().Run(c => newItem = WebModal.Modal.CreateNewItem(5, 300, 10, fromIds: "5", toIds: ""), "", Settings));
			EntityBaseCache<Item>.RemoveItem(300L);

			Assert.Empty(newItem.TO);
			Assert.Equal(5, newItem.From.ID);
		}

		// A template rule on a user field (RulesHelper.RuleApplies, as GetHiddenFields and ApplyRequiredFieldsRules ask it): IsEmpty
		// holds for the field's value with an empty key.
		[Fact]
		public void UserFieldRule_IsEmpty_HoldsForAnEmptyKey()
		{
			Item item = new Item(10) { DocID = 300 };
			item.FieldsValues.Add(new FieldValue { FieldID = 7, Key = "" });
			FullTemplate template = new FullTemplate { TemplateID = 10, Fields = { new Field { FieldID = 7, DataType = 7 } } };
			SelraNia.Shared.Web.Common.Entities.Views.Rule rule = new SelraNia.Shared.Web.Common.Entities.Views.Rule { Field = "7", Operator = "IsEmpty" };

			Assert.True(SelraNia.Server.Data.Dashboard.BusinessLogic.RulesHelper.Instance.RuleApplies(rule, 5, item, template));
		}

		// DashboardLogic saves a principal under its login name and under its ID.
		[Fact]
		public void PrincipalCachedUnderALoginOfDigits_AndAnotherUnderThatID_AreKeptApart()
		{
			EntityBaseCache<PrincipalItem>.SaveItem("1234", new PrincipalItem { PrincipalID = 77 });
			EntityBaseCache<PrincipalItem>.SaveItem(1234L, new PrincipalItem { PrincipalID = 1234 });
			try
			{
				Assert.Equal(77, EntityBaseCache<PrincipalItem>.GetItem("1234").PrincipalID);
				Assert.Equal(1234, EntityBaseCache<PrincipalItem>.GetItem(1234).PrincipalID);
			}
			finally
			{
				EntityBaseCache<PrincipalItem>.RemoveItem("1234");
				EntityBaseCache<PrincipalItem>.RemoveItem(1234L);
			}
		}

		// A view's copy (DuplicateViewLogic.DuplicateItem) is a new item whose Reference is a GUID without dashes, as PublishItem makes them.
		[Fact]
		public void DuplicatedItem_HasADashlessGuidReference()
		{
			EntityBaseCache<Item>.SaveItem(300L, new Item(10) { DocID = 300, Reference = "R-300", ItemUserInfo = new List<ItemUserInfo> { new ItemUserInfo { PrincipalID = 5 } } });
			Item copy = null;
			List<DuplicateViewLogic.DuplicateLog> logs = null;
			Dictionary<long, long> itemsDic = null;
			WithTemplates(() => new DashboardCall().Run(c => copy = DuplicateViewLogic.Modal.DuplicateItem(new SelraNia.Shared.Web.Common.Entities.TopSql.ABQueue { CreatedBy = 5, CreatedByDelegate = 5 },
				new SelraNia.Shared.Web.Common.Entities.Views.CopyViewInfo(), 300, ref logs, ref itemsDic, -1, false, null), "", Settings));
			EntityBaseCache<Item>.RemoveItem(300L);

			Assert.Matches("^[0-9a-f]{32}$", copy.Reference);
		}

		private static readonly string[] Settings = { "ItemsCachingTime", "720", "UseDateTime", "False", "GroupFieldID", "-1", "OrganizationalUnitFieldID", "-1" };

		// the templates the user (5) and the system (1) see and template 10 with the user's right on it, as TemplateModal caches them
		private static void WithTemplates(System.Action call)
		{
			TemplatesFields system = new TemplatesFields();
			system.FieldsDic[7] = new Field { FieldID = 7 };
			EntityBaseCache<TemplatesFields>.SaveItem("1_-1_-1", system);
			EntityBaseCache<TemplatesFields>.SaveItem("5_-1_-1", new TemplatesFields());
			EntityBaseCache<FullTemplate>.SaveItem(10L, new FullTemplate { TemplateRights = { new TemplateRight { PrincipalID = 5 } } });
			try
			{
				call();
			}
			finally
			{
				EntityBaseCache<TemplatesFields>.RemoveItem("1_-1_-1");
				EntityBaseCache<TemplatesFields>.RemoveItem("5_-1_-1");
				EntityBaseCache<FullTemplate>.RemoveItem(10L);
			}
		}

		private static DataRow Row(DataTable table, params object[] columnsAndValues)
		{
			DataRow row = table.NewRow();
			for (int i = 0; i < columnsAndValues.Length; i += 2)
			{
				row[(string)columnsAndValues[i]] = columnsAndValues[i + 1];
			}
			return row;
		}

		// ABTemplates as EntityReader reads it: the row of template 7, and its TStamp.
		private class TemplatesTable : IEntityReader
		{
			public int TStamp = 1, Reads;
			public System.Action Validating = () => { };

			public void GetEntities(long accountID, long[] ids, DataSet ds)
			{
				Reads++;
				ds.Tables[0].Rows.Add(Row(ds.Tables[0], "TemplateID", ids[0], "TStamp", TStamp, "Name", "Form " + TStamp));
			}

			public EntityIDDataSet ValidateTimeStamps(long[] ids, DataSet ds)
			{
				Validating();
				EntityIDDataSet stamps = new EntityIDDataSet();
				stamps.IDS.AddIDSRow(ids[0], TStamp);
				return stamps;
			}
		}
	}
}
