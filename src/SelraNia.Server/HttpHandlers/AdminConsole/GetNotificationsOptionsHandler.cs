/*
 * Returns a principal's e-mail and document notification options as JSON to administrators. The
 * principal ID comes from the request's PrincipalID value. A failure while reading that value
 * falls back to -1 instead of ending the request. The options object is then reduced to two named
 * fields before serialization.
 */
using System;
using System.Linq;
using System.Web;

using SelraNia.Common.Entities.Objects;
using SelraNia.Common.Logging;

using SelraNia.Server.AdminConsole.Security;
using AdminModal = SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.AdminConsole;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class GetNotificationsOptionsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SecurityHelper.RestrictAccessToAllAdministrators();

            SelraNia.Shared.Web.Common.Entities.PrincipalItem principalItem = PrincipalInfo.GetPrincipal(false, false);
            Log.GetLog().Debug("Check null context");
			
			bool isNull = context == null;
            long _iPrincipalID;

			try
            {
				Log.GetLog().Debug("retreive principal id from context " + isNull.ToString());
                // A null context yields -1 without calling GetValue, and -1 is also the default
                // when the request has no PrincipalID.
                _iPrincipalID = isNull ? -1 : context.GetValue("PrincipalID", (long)-1);
				Log.GetLog().Debug("retreive principal id " + _iPrincipalID);
            }
            catch (Exception e)
            {
				// Any exception while reading the value is logged and replaced by -1, so the
				// options lookup below still runs.
				Log.GetLog().Error("Failed getting principalID from context, Setting principalID to -1", e);
                _iPrincipalID = -1;
            }

            NotificationOptions oOptions = AdminModal.UsersLogic.GetNotificationsOptions(_iPrincipalID);

            // Only the two option sets are exposed, under the names Email and Document.
            var obj = new
            {
                Email = oOptions.EmailNotificationOptions,
                Document = oOptions.DocumentsEmailNotificationOptions
            };

            string sResult = JSONHelper.ToJSONReadOnly(obj, true);

            context.Write(sResult);
        }
    }
}
