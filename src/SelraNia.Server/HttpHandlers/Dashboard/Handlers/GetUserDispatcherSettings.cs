/*
 * Returns the dispatcher settings stored for one delegate as JSON, read through the static
 * WebModal.DispatcherModal accessor.
 */
using SelraNia.Server.Data.Dashboard;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetUserDispatcherSettingsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // -1 is the default passed for DelegateID and is handed on unchanged to the settings
            // lookup.
            long delegateID = context.GetValue("DelegateID", (int)-1);
            
            UserDispatcherSettings settings =WebModal.DispatcherModal.GetUserDispatcherSettings(delegateID);

            string json = JSONHelper.ToJSON(settings);
            context.Write(json);
        }
    }
}
