/*
 * Lets any administrator start a sync of all users and groups with Active Directory, passing
 * SyncManagers (default false) through. It answers true once that call returns.
 */
using System.Web;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Helpers;
using BoolResult = SelraNia.Server.DataResult<bool>;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.AdminConsole.Security;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
	public class SyncAllUsersOrGroupsADHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			SecurityHelper.RestrictAccessToAllAdministrators();

			var pi = PrincipalInfo.GetPrincipal();
			var syncManagers = context.GetValue("SyncManagers", false);
			UsersLogic.SyncAllUsersAndGroupsWithActiveDirectory(syncManagers);
            var result = new BoolResult(true);
			var jString = JSONHelper.ToJSONReadOnly(result);
			context.Write(jString);
		}
	}
}
