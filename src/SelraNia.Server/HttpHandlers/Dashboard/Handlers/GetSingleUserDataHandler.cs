/*
 * Returns read-only JSON grid data for one employee's items. The view is loaded for DelegateID,
 * and its query is narrowed before the data query runs. The view's user roles are cut down to TO
 * and CC, and a condition excluding status values 1 and 11 is appended. The grid is then queried
 * with EmployeeID as the delegate, not DelegateID.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.DashboardModal;
using SelraNia.Server.HttpHandlers;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	public class GetSingleUserDataHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			var delegateId = context.GetValue("DelegateID", -1);
			var viewId = context.GetValue("ViewID", -1);
			var employeeID = context.GetValue("EmployeeID", -1L);
			var solutionID = context.GetValue("SolutionID", -1L);

			//current principle info
			var principal = PrincipalInfo.GetPrincipal();


			var view = Modal.GetView(userID: delegateId, viewID: viewId);

			//show TO and CC mails only. remove AAE
			var roles = new List<string>();
			// Only TO and CC are kept from the view's roles. When the view has no roles at all,
			// both are used. Roles that contain neither leave an empty list.
			if (view.Query.UserRoles != null && view.Query.UserRoles.Count > 0)
			{

				if (view.Query.UserRoles.Contains("TO"))
				{
					roles.Add("TO");
				}

				if (view.Query.UserRoles.Contains("CC"))
				{
					roles.Add("CC");
				}

			}
			else
				roles = new List<string>() { "TO", "CC" };

			view.Query.UserRoles = roles;

			// exclude closed tasks
			if (view.Query.Conditions == null) { 
				view.Query.Conditions = new List<ConditionBase>();
			}

			view.Query.Conditions.Add(new Condition() { 
				AndOr = "AND", 
				Field = "Status", 
				Not ="NOT",
				Operator = "IN",
				Values = new List<string>() { "1", "11" },
				ParentItem = false, 
				Type = null
			});

			var mainGridItems = Modal.GetGridData(principalID: principal.PrincipalID, view: view, delegateID: employeeID,
                solutionID: solutionID);
			var result = mainGridItems.ToJSONReadOnly();

			context.Write(result);
		}

	}
}
