/*
 * Collects the doc IDs of a view for the delegate and writes them as JSON. IDs from the archive
 * database are added when archiving is enabled and the view asks for archived items.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.DashboardModal;
using SettingsModal = SelraNia.Server.Data.Dashboard.SettingsModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// The doc IDs of a view, as GetViewItemsCount counts them; the client then pages them through GetItemsByDocID.
	public class GetDocIDsByViewHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			long delegateID = context.GetValue("DelegateID", -1L);
			long viewID = context.GetValue("ViewID", -1L);
			long solutionID = context.GetValue("SolutionID", -1L);
			long teamID = context.GetValue("TeamID", -1L);
			bool dispatchMode = context.GetValue("DispatchMode", false);
			List<long> docIDs = new List<long>();

			// Runs only when IsDelegate is false or IsMyDelegate is true for DelegateID.
			// Otherwise, and for an unknown view, an empty list is returned.
			if (!Modal.IsDelegate(delegateID) || Modal.IsMyDelegate(delegateID))
			{
				var view = Modal.GetView(delegateID, viewID);
				if (view != null)
				{
					docIDs = GridLogic.Modal.GetDocIDsByView(delegateID, view, solutionID, dispatchMode, teamID);
					bool archiveEnabled = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);
					if (archiveEnabled && view.Query.ShowArchived != ArchiveEnum.None)
					{
						string archiveDBName = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");
						if (!string.IsNullOrWhiteSpace(archiveDBName))
						{
							// This changes the loaded view itself. The second call differs only by
							// ArchiveDB, set to the database name plus a dot, and its IDs are
							// appended after the live ones without removing duplicates.
							view.Query.ArchiveDB = archiveDBName + ".";
							docIDs.AddRange(GridLogic.Modal.GetDocIDsByView(delegateID, view, solutionID, dispatchMode, teamID));
						}
					}
				}
			}

			context.Write(JSONHelper.ToJSONReadOnlyNoNulls(docIDs));
		}
	}
}
