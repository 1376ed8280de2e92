using System.Collections.Generic;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Views;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The managers' tables (GetABManagersTable, GetABManagersTables, GetAllABManagersTables: ServerDashboardModal) run the query
	// GridLogic.GetManagersDataQuery builds from the view's query: its conditions, the archive (ArchiveEnabled setting) and
	// the direct employees or, for the tree, every level under the delegate.
	public class GridQueryTests
	{
		private static string Query(QueryItem query, bool isTreeView)
		{
			string sql = null;
			// The archive is off, so the query has no archive part.
			CachedSettings.With(() => sql = new GridLogic().GetManagersDataQuery(query, isTreeView), "ArchiveEnabled", "False");
			return sql;
		}

		private static Condition Condition(string field, string op, string value, string andOr = null)
		{
			return new Condition { Field = field, Operator = op, Values = new List<string> { value }, AndOr = andOr };
		}

		[Fact]
		public void ManagersTree_ReadsEveryLevelUnderTheDelegate()
		{
			string tree = Query(new QueryItem(), true);
			string table = Query(new QueryItem(), false);

			// The tree reads every level under the delegate through the stored procedure; the
			// table reads direct employees only.
			Assert.Contains("EXEC dbo.DASHGetManagersBaseDataAll @PrincipalID, @DelegateID", tree);
			Assert.Contains("FROM ABManagerEmployeeRelations ME", tree);
			Assert.Contains("FROM ABManagerEmployee ME", table);
		}

		// Conditions join by their AndOr; a group is bracketed, and one whose Not is "NOT" negated.
		[Fact]
		public void Conditions_NegatedGroupOfOrs()
		{
			QueryGroupItem group = new QueryGroupItem
			{
				Not = "NOT",
				AndOr = "AND",
				CriteriaConditions = new List<ConditionBase> { Condition("Subject", "=", "x"), Condition("Priority", ">", "1", "OR") }
			};
			// The first condition's AndOr is null: it opens the WHERE. The group's conditions are
			// bracketed and negated: Status = 2 AND NOT (Subject = N'x' OR [Priority] > 1).
			string sql = Query(new QueryItem { Conditions = new List<ConditionBase> { Condition("Status", "=", "2"), group } }, false);

			string exists = "EXISTS (SELECT TOP (1) 1 FROM dbo.ABDocs (NOLOCK) X WHERE X.DocID = I.DocID AND ";
			Assert.Contains("WHERE (" + exists + "X.Status = 2)\r\n    AND NOT (" + exists + "X.Subject = N'x')\r\n    OR " + exists + "X.[Priority] > 1)))", sql);
		}
	}
}
