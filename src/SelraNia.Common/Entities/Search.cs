/*
 * Wraps one saved search record and works out what a principal may do with it. SearchPrincipals
 * turns the live ABSearchPrincipals rows into SearchPrincipal objects. DirectRight picks the
 * principal's own right from that list. NestedRight raises it to the highest right among the
 * principal's groups, fetched through PrincipalCache. CanRun and CanEdit apply the result to the
 * account of the current thread's session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelraNia.Common.DataSets;
using SelraNia.Common.Search;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>A saved search (the ABSearches record and its principals).</summary>
	public class Search : Entity
	{
		public Search(SearchDataSet data) : base(data)
		{
		}

		protected SearchDataSet SearchData
		{
			get { return (SearchDataSet)Data; }
		}

		public string SearchName { get { return Get("SearchName", string.Empty); } set { Set("SearchName", value); } }
		public long OwnerID { get { return Get("OwnerID", 0L); } set { Set("OwnerID", value); } }
		public CrossDataSearch CrossData { get { return Get("CrossData", default(CrossDataSearch)); } set { Set("CrossData", value); } }

		public List<SearchPrincipal> SearchPrincipals
		{
			get
			{
				// The list is rebuilt from the rows on every read. Deleted rows are skipped
				// because reading their values throws. With no data set the list is empty.
				List<SearchPrincipal> principals = new List<SearchPrincipal>();
				if (SearchData != null)
					foreach (DataRow row in SearchData.ABSearchPrincipals.Rows)
						if (row.RowState != DataRowState.Deleted)
							principals.Add(new SearchPrincipal(row));
				return principals;
			}
		}

		/// <summary>The principal's own record on the search, or null.</summary>
		public SearchPrincipal this[long principalID]
		{
			// When several rows carry the same principal ID, the first one is returned.
			get { return SearchPrincipals.FirstOrDefault(p => p.PrincipalID == principalID); }
		}

		/// <summary>The right given to the principal itself (the owner administers).</summary>
		public SearchAccessRight DirectRight(long principalID)
		{
			// The owner gets AdminRight even when no principal row exists.
			if (principalID == OwnerID)
				return SearchAccessRight.AdminRight;
			SearchPrincipal principal = SearchPrincipals.FirstOrDefault(p => p.PrincipalID == principalID);
			// SearchPrincipal has already turned a null AccessRight into 0, so that 0 is cast like
			// any stored value.
			return principal == null ? SearchAccessRight.NoRight : (SearchAccessRight)principal.AccessRight;
		}

		/// <summary>The highest right of the principal, given directly or (when nested) through its groups.</summary>
		public SearchAccessRight NestedRight(long principalID, bool nested = true)
		{
			// Each DirectRight call rebuilds SearchPrincipals, so a principal in 3 groups scans
			// the rows 4 times. The loop keeps only the numerically highest right.
			SearchAccessRight best = DirectRight(principalID);
			if (!nested)
				return best;
			Principal principal = PrincipalCache.GetPrincipal(principalID);
			if (principal == null)
				return best;
			foreach (long groupID in principal.GetContainingGroups(true, false))
			{
				SearchAccessRight right = DirectRight(groupID);
				if (Convert.ToInt32(right) > Convert.ToInt32(best))
					best = right;
			}
			return best;
		}

		private long CurrentAccountID
		{
			get
			{
				CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
				return session == null ? 0 : session.AccountID;
			}
		}

		public bool CanRun
		{
			get { return NestedRight(CurrentAccountID, true) != SearchAccessRight.NoRight; }
		}

		public bool CanEdit
		{
			get
			{
				SearchAccessRight right = NestedRight(CurrentAccountID, true);
				// Editing needs EditRight or AdminRight, while running needs anything other than
				// NoRight.
				return right == SearchAccessRight.EditRight || right == SearchAccessRight.AdminRight;
			}
		}
	}
}
