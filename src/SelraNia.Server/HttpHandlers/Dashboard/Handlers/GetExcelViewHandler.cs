/*
 * Exports a dashboard view to Excel and returns the file as a Base64 string. It returns the text
 * NoPermission when the view is null or has no positive ViewID. The grid data is loaded for the
 * current principal, cleaned of illegal characters and optionally filtered by AdditionalInfo. It
 * then goes to the exporter by document id, together with the view's columns, grouping, sort and
 * page settings. The view's query is first patched with defaults so that the exporter gets
 * non-null field properties and a non-empty sort list.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.DashboardModal;
using WebModal = SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.HttpHandlers;
 using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Server.Common.Resources;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Common.Logging;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class GetExcelViewHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			var userId = context.GetValue("UserID", -1L);
			var viewId = context.GetValue("ViewID", -1L);
			var additionalInfo = context.GetValue("AdditionalInfo", "");

			var principal = PrincipalInfo.GetPrincipal();

			var view = Modal.GetView(userId, viewId);
			var resultBase64 = "";

			if (view != null && view.ViewID > 0)
			{
				var items = Modal.GetGridData(principalID: principal.PrincipalID, view: view, 
                    delegateID: userId);

			    Log.GetLog().Debug("GetExcelViewHandler - GetGridData finisehd, replacing illegal characters");

				// Cleaning runs before the AdditionalInfo filter, so every loaded item is cleaned,
				// including items the filter later drops.
				items.ForEach(x=> x.ReplaceIllegalCharacters());

                Log.GetLog().Debug("GetExcelViewHandler - Finisehd replacing illegal characters");

                var reportDesign = new ReportDesign();
				if (view.Query != null)
				{
					reportDesign.PageOrientation = view.Query.PageOrientation;
					reportDesign.LimitUpdates = view.Query.LimitUpdates;
					reportDesign.LimitComments = view.Query.LimitComments;

					if (view.Query.FieldsProperties == null)
						view.Query.FieldsProperties = new List<FieldProperties>();

					// Sort[0] is read in the export call below, so the list needs at least one
					// entry; NoSort fills an absent or empty list.
					if (view.Query.Sort == null)
						view.Query.Sort = new List<string> { "NoSort" };
					if (view.Query.Sort.Count == 0)
						view.Query.Sort.Add("NoSort");

				}
				// Inserts an ID column with id -1 at index 0, ahead of the view's own columns.
				view.Columns.Insert(0, new ColumnItem(-1, "ID", 0, 0));

				var reportName = view.Name;

				if (!string.IsNullOrEmpty(additionalInfo))
				{
					int itemsFilter;
					// A value of 1 keeps items with ChartType 1 or 0 and adds TaskFromMe to the
					// name. A value of 3 keeps ChartType 3 or 0 and adds TaskToMe. Any other
					// number, or text that isn't a number, leaves the items and the name
					// unchanged. Only an empty value adds AllItems.
					if (int.TryParse(additionalInfo, out itemsFilter))
					{
						if (itemsFilter == 1)
						{
							items = items.Where(i => i.ChartType == 1 || i.ChartType == 0).ToList();
							reportName = reportName + " - " + Strings.TaskFromMe;
						}
						else if (itemsFilter == 3)
						{
							items = items.Where(i => i.ChartType == 3 || i.ChartType == 0).ToList();
							reportName = reportName + " - " + Strings.TaskToMe;

						}

					}
				}
				else
				{
					reportName = reportName + " - " + Strings.AllItems;
				}


				// Only document ids are passed to the exporter. viewId is passed when it is
				// positive and 0 otherwise.
				var file = WebModal.ReportsModal.ExportReport(reportName, principal.PrincipalID, userId, items.Select(i => i.DocID).ToArray(),
					view.Columns, view.Query?.FieldsProperties ?? new List<FieldProperties>(), view.Query != null ? view.Query.Grouping : new List<GroupingItem>() { new GroupingItem(false, "NoGrouping") }, view.Query?.Sort[0] ?? "NoSort",
					view.Query != null ? view.Query.SortOrder : default, reportDesign, ExportFormat.EXCEL, false, (viewId > 0) ? viewId : 0, "", viewId > 0, false, -1L);

				var data = file.ToArray();

				resultBase64 = Convert.ToBase64String(data);
			}
			else
			{
				resultBase64 = "NoPermission";
			}


			context.Write(resultBase64);
		}

	}
}
