/*
 * Deserializes the client's Selected state, picks the view to work on, loads that view's grid
 * items for the current principal and passes those items to every loaded custom-event exit-point
 * module. When the request comes from a statistic click with no view, the statistic's own view
 * replaces the requested one before the items are loaded. Nothing is written to the response.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.DashboardModal;
using SelraNia.Server.HttpHandlers;
 using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SelraNia.Shared.Web.Common.ExitPoints;
using SelraNia.Common.ExitPoints;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class CustomHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			var selectedJson = context.GetValue("Selected", "");

			var session = selectedJson.ToObject<Selected>();

			// security
			var principal = PrincipalInfo.GetPrincipal();
			// The view is looked up even when ViewID is zero, because the statistic branch below
			// may replace it.
			var thisView = Modal.GetView(session.DelegateID, session.ViewID);

			// from stats click, could be count = 1 for example. so get the list of items from stat query with ViewId = 0
			if (session.ViewID == 0 && session.StatisticID > 0)
			{
				Statistic stat = Modal.GetStatistic(session.DelegateID, session.StatisticID);
				// The statistic carries its own ViewID, so a click with ViewID 0 and StatisticID 7
				// loads the view that statistic 7 belongs to.
				thisView = Modal.GetView(session.DelegateID, stat.ViewID);

				// use the query of the stat(which is total without any clickableproperties) to get the items
			}
			// The resolved view, SolutionID, TeamID (passed as groupID) and StatisticID from the
			// client state all go into the grid query.
			List<Item> gridItems = Modal.GetGridItems(delegateID: session.DelegateID, viewItem: thisView, principalID: principal.PrincipalID,
                solutionID: session.SolutionID, groupID: session.TeamID, statisticID: session.StatisticID);

			IList<IExitPointModule<ICustomEvent>> modulesList = ExitPointsManager.Instance.LoadModules<ICustomEvent>();

			// One context, holding the current principal and the delegate being viewed, is shared
			// by every module.
			var exitPointsContext = new ExitPointContext(new ExitPointAccount()
			{
				UserId = principal.PrincipalID,
				DelegateId = session.DelegateID
			});

			if (modulesList.Count > 0)
			{
				foreach (IExitPointModule<ICustomEvent> module in modulesList)
				{
					// Each module receives the ViewID from the request, which is 0 on a statistic
					// click even though the items came from the statistic's view.
					var result = module.Instance.CustomEvent(exitPointsContext, session.ViewID, gridItems);
				}
			}
		}
	}
}
