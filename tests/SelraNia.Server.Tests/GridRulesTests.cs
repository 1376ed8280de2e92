using System.Collections.Generic;
using System.Text.RegularExpressions;
using Dapper;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The grid query (GridLogic.GetDataQuery) as the grids' readers ask for it (GetGridItems, GetItemsWithFields, GetItemHierarchy),
	// for user 5 whose template 7 lists him as its process manager. Its SQL can't run here: its rules are read from the batch.
	[Collection("Application")]
	public class GridRulesTests
	{
		private static string Query(ViewItem view, bool isTreeView = false, List<ABTableItem> tableItems = null)
		{
			string sql = null;
			TemplatesFields templates = new TemplatesFields();
			// User 5 is the template's only process manager.
			templates.Templates.Add(new Template { TemplateID = 7, ProcessManagers = "5" });
			// The template cache for user 5 under this key is filled, so the query builder reads
			// no templates from the database; it is removed in the finally block.
			EntityBaseCache<TemplatesFields>.SaveItem("5_-1_-1", templates);
			try
			{
				// The query is only built, never run. The settings fix its due-date window,
				// grouping and recompile hint.
				new DashboardCall().Run(c => { DynamicParameters p; sql = new GridLogic().GetDataQuery(5, 5, view, out p, isTreeView: isTreeView, tableItems: tableItems); },
					"Key=GetItemsBySubType", "CloseToDueDateDays", "1", "GroupFieldID", "-1", "UseSQLRecompile", "False");
			}
			finally
			{
				EntityBaseCache<TemplatesFields>.RemoveItem("5_-1_-1");
			}
			// its lines as the file that builds them ends them, its indents as they come
			return Regex.Replace(sql, @"\s+", " ");
		}

		// A5 (GetItemsBySubType): a process manager is admin of his template's items only as the user himself (no group, no LIKE
		// over the list) and with one of its four roles, as GetProcessManagersByDocIDs counts him: a plain User is not made one.
		[Fact]
		public void GridItems_ProcessManagerIsTheDelegateWithAProcessManagersRole()
		{
			string sql = Query(new ViewItem());

			Assert.Contains("CROSS APPLY dbo.GetLongArrayEx(TPM.ProcessManagers, ',') PM INNER JOIN dbo.netsqlazman_AuthorizationsTable (NOLOCK) AT ON CAST(AT.objectSid AS BIGINT) = PM.Value", sql);
			Assert.Contains("PM.Value = @DelegateID AND IT.Name IN ('Administrator', 'Power', 'Pro', 'LocalAdministrator')", sql);
			Assert.Contains("SELECT DocID, PrincipalID, AccessRight, IsProcessManager FROM #ProcessManagers UNION", sql);
		}

		// A4 (GetAggregateABTableItems): the managers' item grid (GetItemsWithFields with the table's items) holds those items only.
		[Fact]
		public void AggregateABTableItems_HoldsTheTablesItemsOnly()
		{
			string sql = Query(new ViewItem { Columns = new List<ColumnItem>() }, tableItems: new List<ABTableItem> { new ABTableItem { DocID = 11 }, new ABTableItem { DocID = 12 } });

			// The table's DocIDs are joined with commas and no spaces.
			Assert.Contains(") AS I WHERE I.DocID IN (11,12)", sql);
		}

		// A view's condition that the parent item's folder is empty (the inbox) reads the parent through the item's ABDocChildren row.
		[Fact]
		public void ParentItemFolderIsEmpty_ReadsTheParentThroughTheItemsChildrenRow()
		{
			ViewItem view = new ViewItem();
			view.Query.Conditions.Add(new Condition { Field = "FolderName", Operator = "ISEMPTY", ParentItem = true });
			string sql = Query(view);

			Assert.Contains("EXISTS (SELECT TOP (1) 1 FROM dbo.ABDocChildren (NOLOCK) DC WHERE DC.ChildID = I.DocID AND EXISTS (SELECT TOP (1) 1 FROM dbo.ABDocs (NOLOCK) X", sql);
		}

		// A5 (GetDocHierarchy): the item (DocID = 40), then each level's sub items with their parent, until no new one comes; the
		// item itself has a ProcessID, by which SetItemInfo gives the others their parents.
		[Fact]
		public void DocHierarchy_TheItemWithItsSubItems()
		{
			ViewItem view = new ViewItem();
			view.Query.Conditions.Add(new Condition { Field = "DocID", Operator = "=", Values = new List<string> { "40" } });
			string sql = Query(view, true);

			Assert.Contains("WHERE (EXISTS (SELECT TOP (1) 1 FROM dbo.ABDocs (NOLOCK) X WHERE X.DocID = I.DocID AND X.DocID = 40))", sql);
			// The loop stops when a pass adds no new row to #Items.
			Assert.Contains("WHILE @@TreeItems < (SELECT COUNT(*) FROM #Items) BEGIN SET @@TreeItems = (SELECT COUNT(*) FROM #Items) INSERT INTO #Items", sql);
			Assert.Contains("INNER JOIN #Items Temp ON Temp.DocID = DRS.ParentID", sql);
			// Only the item without a grid parent gets a new ProcessID.
			Assert.Contains(",CASE WHEN I.GridParentID IS NULL THEN NEWID() END AS ProcessID", sql);
		}

		// G5: an item ends for the user (EndDate) with his status 8 or 19, as the DPEnd join reads them.
		[Fact]
		public void EndDate_TakesStatuses8And19()
		{
			ViewItem view = new ViewItem();
			view.Query.Conditions.Add(new Condition { Field = "EndDate", Operator = ">", Values = new List<string> { "2024-01-01" } });

			Assert.Contains("CASE WHEN XP.UserStatus IN (8, 19) THEN XP.StatusDate ELSE NULL END", Query(view));
		}
	}
}
