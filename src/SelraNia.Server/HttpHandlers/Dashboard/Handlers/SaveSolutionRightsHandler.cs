/*
 * Deserializes a JSON list of solution rights, saves it for SolutionID and echoes the same list
 * back as JSON.
 */
using static SelraNia.Server.Data.Dashboard.DashboardModal;
using SelraNia.Server.HttpHandlers;
 using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class SaveSolutionRightsHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			var newRightsJson = context.GetValue("SolutionRights", "");
			var solutionId = context.GetValue("SolutionID", -1);

			var rights = newRightsJson.ToObject<List<SolutionRight>>();

			// The second argument is fixed at 0 for every save made by this handler.
			Modal.SaveSolutionRights(solutionId, 0, rights);

			var response = rights.ToJSON();

			context.Write(response);
		}
	}
}
