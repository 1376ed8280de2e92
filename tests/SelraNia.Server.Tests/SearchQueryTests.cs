using System;
using SelraNia.Common.ABQL;
using SelraNia.Common.Search;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Searches: SearchLogic writes ABQL (directives, then criteria) and SearchCommands.PerformSearch runs QueryParser's SQL.
	public class SearchQueryTests
	{
		/// <summary>
		/// Parses as a Personal search, so #UserID inner-joins that user's ABDocPrincipals row
		/// (DPU0) and only the items he has a row for come back.
		/// </summary>
		private static string Sql(string abql, QueryParserOptions options = null)
		{
			return new QueryParser(abql, CrossDataSearch.Personal, options).Parse();
		}

		[Fact]
		public void Query_GivesTheUsersItemsWithTheJoinsOfItsFields()
		{
			// The criteria follow #Folders' closing parenthesis with no line break, and the
			// doubled quote in 'bud''get' must come through unchanged.
			string sql = Sql("#UserID(5)\r\n#Folders(100,101)Doc.DocType = 1 And (dbo.ABLIKE(Doc.Subject, N'bud''get') > 0) And Doc.F12 = 3 And Doc.Recipient3.ID in (7,8)");

			Assert.StartsWith("SELECT DISTINCT D0.DocID AS EntityID FROM dbo.ABDocs D0 INNER JOIN dbo.ABDocPrincipals DPU0 ON DPU0.DocID = D0.DocID AND DPU0.PrincipalID = 5", sql);
			// A custom field such as F12 becomes a LEFT JOIN, so items without that field stay,
			// and the number after F becomes the FieldID.
			Assert.Contains("LEFT JOIN dbo.ABCustomFields CF12_0 ON CF12_0.DocID = D0.DocID AND CF12_0.FieldID = 12", sql);
			Assert.Contains("INNER JOIN dbo.V_ABDocRights R3_0 ON R3_0.DocID = D0.DocID", sql);
			Assert.Contains("D0.DocType = 1 AND (dbo.ABLIKE(D0.Subject, N'bud''get') > 0)", sql);
			Assert.Contains("R3_0.PrincipalID IN (7,8)", sql);
			Assert.Contains("DPU0.FolderID IN (100,101)", sql);
			// The user's restrictions come after the criteria, and not being deleted for this user
			// is always the last of them.
			Assert.EndsWith("DPU0.DeletionDate IS NULL", sql);
		}

		// Criteria on the parent or an ancestor in an OR keep the items without one that the other branch matches.
		[Fact]
		public void ParentAndAncestorConditions_KeepTheItemsWithoutThem()
		{
			string sql = Sql("Doc.Parent.ID = 9 Or Doc.Ancestor.ID = 9 Or Doc.DocType = 1");

			Assert.Contains("LEFT JOIN dbo.ABDocChildren PAR0 ON PAR0.ChildID = D0.DocID", sql);
			Assert.Contains("LEFT JOIN ABQLAncestors ANC0 ON ANC0.ChildID = D0.DocID", sql);
		}

		// A saved search that uses another one (SEARCHID) takes that one's query as a sub query.
		[Fact]
		public void SubSearch_IsNestedAndAMissingOneIsRefused()
		{
			var subs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, string>>
			{
				new System.Collections.Generic.KeyValuePair<long, string>(9, "Doc.Status = 2")
			};
			// With CrossDataSearch.None there is no DPU join, and the sub search's aliases start
			// at D1 because D0 belongs to the outer query.
			string sql = new QueryParser("Doc.DocID IN (SEARCHID9)", CrossDataSearch.None, null, subs).Parse();

			Assert.Contains("D0.DocID IN (SELECT S9_0.EntityID FROM (SELECT DISTINCT D1.DocID AS EntityID FROM dbo.ABDocs D1 WHERE (D1.Status = 2)) S9_0)", sql);
			// SEARCHID8 is not among the given sub searches, so the query is refused instead of
			// run without it.
			Assert.Throws<FormatException>(() => new QueryParser("Doc.DocID IN (SEARCHID8)", CrossDataSearch.None, null, subs).Parse());
		}

		// A Frontier search crosses the users' permissions but reads StatusDate from the searching user's own row (SearchLogic writes #UserID).
		[Fact]
		public void FrontierSearch_ReadsStatusDateFromTheUsersRow()
		{
			string sql = new QueryParser("#UserID(5)\r\nDoc.StatusDate < '2024-01-01'", CrossDataSearch.Frontier, null).Parse();

			// Frontier uses a LEFT JOIN on the user's row, so items he has no row for are kept,
			// while StatusDate is read from DPU0 rather than D0.
			Assert.Equal("SELECT DISTINCT D0.DocID AS EntityID FROM dbo.ABDocs D0 LEFT JOIN dbo.ABDocPrincipals DPU0 ON DPU0.DocID = D0.DocID AND DPU0.PrincipalID = 5"
				+ " WHERE (DPU0.StatusDate < '2024-01-01')", sql);
		}

		[Theory]
		[InlineData("Doc.Subject = 'a'; DELETE FROM dbo.ABDocs --")]
		[InlineData("Doc.Subject = 'a' UNION SELECT PrincipalID FROM dbo.ABPrincipals")]
		[InlineData("Doc.[Subject] = 'a'")]
		[InlineData("Doc.Subject = 'a")]
		[InlineData("#UserID(5 OR 1=1) Doc.DocType = 1")]
		public void InjectionAttempt_Throws(string abql)
		{
			// Statements, UNION, bracketed names, an unclosed quote and a non-numeric #UserID
			// argument are all refused as FormatException.
			Assert.Throws<FormatException>(() => Sql(abql));
		}

		// The user's restrictions (folders, deletions, a delegate's privacy) must hold whatever the criteria say.
		[Fact]
		public void CriteriaThatCloseTheirParentheses_CannotEscapeTheUsersRestrictions()
		{
			QueryParserOptions delegateOptions = new QueryParserOptions { IsDelegate = true, DelegateId = 6 };
			// The stray ')' would close the criteria's parentheses and OR past the delegate's and
			// user's restrictions, so the whole query is refused.
			Assert.Throws<FormatException>(() => Sql("#UserID(5) Doc.DocID = 1) OR (Doc.DocID > 0", delegateOptions));
		}
	}
}
