/*
 * Saves a delegate's dispatcher settings from a JSON body, then returns the settings that
 * SaveSettings gives back, serialized as JSON.
 */
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveDispatcherSettingsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", (long)-1);
            DispatcherSettings settings = JSONHelper.ToObject<DispatcherSettings>(context.GetValue("Settings", ""));
            // The -1 default means the settings belong to the current principal, whose ID is used
            // instead.
            if (delegateID == -1)
            {
                PrincipalItem principalItem = SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.GetPrincipal(false, false);
                delegateID = (long)principalItem.PrincipalID;
            }
            settings = DispatcherModal.SaveSettings(delegateID, settings);

            string json = JSONHelper.ToJSON(settings);
            context.Write(json);
        }
    }
}
