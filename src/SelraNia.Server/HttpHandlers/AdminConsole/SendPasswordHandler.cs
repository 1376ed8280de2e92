/*
 * Lets any administrator trigger a password email for the principal ID in the request; the default
 * of -1 is passed through unchanged. The response is a true JSON result once the call returns
 * without throwing.
 */
using System.Web;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Helpers;
using BoolResult = SelraNia.Server.DataResult<bool>;
using fastJSON;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
	public class SendPasswordHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			SecurityHelper.RestrictAccessToAllAdministrators();

			var pi = PrincipalInfo.GetPrincipal();
			var id = context.GetValue("PrincipalID", -1);

			CustomUserEmailLogic.SendPasswordEmail(id);

			var result = new BoolResult(true);
			var jString = JSONHelper.ToJSONReadOnly(result);
			context.Write(jString);
		}
	}
}
