/*
 * Lets an administrator save server settings sent as a JSON list of KeyValue pairs in "settings",
 * then replies with a true BoolAndMessage.
 */
using SelraNia.Common.Entities;
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class SaveServerSettingsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SecurityHelper.RestrictAccessToAdministratorOnly();

            // When "settings" is missing, the empty default is what gets parsed and passed on to
            // SaveServerSettings.
            List<KeyValue> settings = JSONHelper.ToObject<List<KeyValue>>(context.GetValue("settings", ""));

            SettingsLogic.SaveServerSettings(settings);

            var ret = new BoolAndMessage(true);

            string json = JSONHelper.ToJSONReadOnly(ret, true);
            context.Write(json);
        }
    }
}
