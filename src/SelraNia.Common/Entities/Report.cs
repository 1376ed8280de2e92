/*
 * Wraps one saved report record and works out what a principal may do with it. DirectRight reads
 * one principal's right from the ABReportPrincipals rows. NestedRight raises that right to the
 * highest right held by any of the principal's groups, which it fetches through PrincipalCache.
 * CanRun and CanEdit apply this to the account of the current thread's session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.Entities
{
	/// <summary>A saved report (the ABReports record and its principals).</summary>
	public class Report : Entity
	{
		public Report(ReportDBDataSet data) : base(data)
		{
		}

		protected ReportDBDataSet ReportData
		{
			get { return (ReportDBDataSet)Data; }
		}

		public string ReportName { get { return Get("ReportName", string.Empty); } set { Set("ReportName", value); } }
		public string Criterias { get { return Get("Criterias", string.Empty); } set { Set("Criterias", value); } }
		public string Fields { get { return Get("Fields", string.Empty); } set { Set("Fields", value); } }
		public long OwnerID { get { return Get("OwnerID", 0L); } set { Set("OwnerID", value); } }
		public string ResponseColumn { get { return Get("ResponseColumn", (string)null); } set { Set("ResponseColumn", value); } }
		public string StatusColumn { get { return Get("StatusColumn", (string)null); } set { Set("StatusColumn", value); } }

		/// <summary>The report's fields (the Fields XML read into a client report data set).</summary>
		public ReportDataSet FieldsData
		{
			// The XML is parsed again on every read, so edits to the returned set are not written
			// back to Fields. An empty Fields gives a ReportDataSet whose ReportFields table has
			// no rows.
			get
			{
				ReportDataSet data = new ReportDataSet();
				if (!string.IsNullOrEmpty(Fields))
					using (StringReader reader = new StringReader(Fields))
						data.ReportFields.ReadXml(reader);
				return data;
			}
		}

		public ReportAccessRight DirectRight(long principalID)
		{
			// The owner gets Administrator before any principal rows are read, even when the
			// report has no data set.
			if (principalID == OwnerID)
				return ReportAccessRight.Administrator;
			if (ReportData == null)
				return ReportAccessRight.None;
			// The row is keyed by this report's EntityID and the principal. A missing row and a
			// null AccessRight both give None.
			ReportDBDataSet.ABReportPrincipalsRow row = ReportData.ABReportPrincipals.FindByReportIDPrincipalID(EntityID, principalID);
			return row == null || row.IsAccessRightNull() ? ReportAccessRight.None : (ReportAccessRight)row.AccessRight;
		}

		/// <summary>The highest right of the principal, given directly or (when nested) through its groups.</summary>
		public ReportAccessRight NestedRight(long principalID, bool nested = true)
		{
			// The result starts at the principal's own right and can only go up, so a group can
			// add rights but never take them away.
			ReportAccessRight best = DirectRight(principalID);
			if (!nested)
				return best;
			Principal principal = PrincipalCache.GetPrincipal(principalID);
			if (principal == null)
				return best;
			foreach (long groupID in principal.GetContainingGroups(true, false))
			{
				ReportAccessRight right = DirectRight(groupID);
				// Rights are compared by their underlying numbers, so the order of the
				// ReportAccessRight values decides which right ranks higher.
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
				// Without a thread session the ID is 0, and it then goes through the same checks
				// as a real account.
				return session == null ? 0 : session.AccountID;
			}
		}

		public bool CanRun
		{
			// Any right other than None is enough to run the report, while CanEdit accepts only
			// Administrator.
			get { return NestedRight(CurrentAccountID, true) != ReportAccessRight.None; }
		}

		public bool CanEdit
		{
			get { return NestedRight(CurrentAccountID, true) == ReportAccessRight.Administrator; }
		}
	}
}
