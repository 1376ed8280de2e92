using System.Collections.Generic;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Entities.Views;

namespace SelraNia.Server.Data.Dashboard
{
	public partial class ServerDashboardModal
	{
		/// <summary>The managers' table (one row a manager, no items) of the query, for every group.</summary>
		private ABTable GetItemsByManagersTables(long principalID, long delegateID, long solutionID, QueryItem queryItem)
		{
			// Supplies false, -1 and null for the trailing arguments of the full overload; this
			// shorthand relies on those values to cover every group.
			return GetItemsByManagersTables(principalID, delegateID, solutionID, queryItem, false, -1, null);
		}

		/// <summary>The principal's views, from the cache when it holds them.</summary>
		public List<ViewItem> GetAllViews(long principalID)
		{
			// Passes false as the second argument, which per the summary uses the cached views
			// when they are present.
			return GetAllViews(principalID, false);
		}

		/// <summary>Whether the Ramdor integration is on (server setting RamdorIntegration, as MainConfig reads it).</summary>
		public bool RamdorIntegration()
		{
			// Falls back to false when the RamdorIntegration setting is absent.
			return SettingsModal.Modal.GetServerSettings("RamdorIntegration", false);
		}
	}
}
