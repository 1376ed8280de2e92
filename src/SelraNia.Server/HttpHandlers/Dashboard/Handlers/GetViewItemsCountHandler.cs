/*
 * Counts the document ids that a view resolves to and returns the number as JSON ItemsCount. The
 * count runs only when DelegateID is not a delegate, or is one of the caller's own delegates. In
 * any other case, or when the view is null, the count stays 0. When archiving is enabled and the
 * view shows archived items, ids from the archive database are added to the live ones.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.DashboardModal;
using SelraNia.Server.Logic;
using SelraNia.Server.HttpHandlers;
using System.Collections.Generic;
using System.Web;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using SettingsModal = SelraNia.Server.Data.Dashboard.SettingsModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class GetViewItemsCountHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			var delegateID = context.GetValue("DelegateID", -1);
			var viewID = context.GetValue("ViewID", -1);
			long itemsCount = 0;

			if (!Modal.IsDelegate(delegateID) || Modal.IsMyDelegate(delegateID))
			{
				var view = Modal.GetView(delegateID, viewID);
				if (view != null)
				{
					List<long> docIDs = Logic.GridLogic.Modal.GetDocIDsByView(delegateID, view);
				    bool archiveEnabled = SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false);
                    if (archiveEnabled && view.Query.ShowArchived != ArchiveEnum.None)
                    {
						string archiveDBName = SettingsModal.Modal.GetServerSettings("ArchiveDatabaseName", "");
						if (!string.IsNullOrWhiteSpace(archiveDBName))
						{
							// Setting ArchiveDB to the archive database name plus a dot makes the
							// second GetDocIDsByView call run against the archive. The value stays
							// set on this view object afterwards.
							view.Query.ArchiveDB = archiveDBName + ".";
							var archiveDocIds = Logic.GridLogic.Modal.GetDocIDsByView(delegateID, view);
							docIDs.AddRange(archiveDocIds);
						}
					}
					if (docIDs != null)
						itemsCount = docIDs.Count;
				}
			}

			var result = new { ItemsCount = itemsCount };

			string resultString = result.ToJSONReadOnly();

			context.Write(resultString);
		}
	}
}
