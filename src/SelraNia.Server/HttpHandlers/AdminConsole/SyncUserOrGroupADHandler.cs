/*
 * Syncs one principal from Active Directory and returns JSON. The JSON holds the sync call's
 * result string in a one-item list, together with freshly loaded admin data for the same ID.
 */
using System.Web;
using System.Collections.Generic;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using BoolResult = SelraNia.Server.DataResult<bool>;
using TwoResults = SelraNia.Server.DataResult<System.Collections.Generic.List<string>, System.Collections.Generic.List<SelraNia.Shared.Web.Common.Entities.Base.PrincipalBase>>;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.AdminConsole.Security;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
	public class SyncUserOrGroupADHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			SecurityHelper.RestrictAccessToAllAdministrators();

			var pi = PrincipalInfo.GetPrincipal();
			var id = context.GetValue("PrincipalID", -1);
			string result = UsersLogic.SyncUserOrGroupFromActiveDirectory(id);
			// The admin data is loaded after the sync, so the returned record reflects it.
			var adminUsers = UsersLogic.AdminGetUsersData(new List<long>(), true, new List<long>() { id });
			var twoObjects = new TwoResults(new List<string>() { result }, adminUsers);
			
			var jString = JSONHelper.ToJSONReadOnly(twoObjects);
			context.Write(jString);
		}
	}
}
