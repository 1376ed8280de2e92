/*
 * Lets an administrator save the license's per-subdomain string lists from "SubDomainsAddins" and
 * echoes them back as JSON. A caller with a value in SubDomainsLocalAdmin instead gets a "No
 * Permission" error object.
 */
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class SaveLicenseSubDomainsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SecurityHelper.RestrictAccessToAdministratorOnly();


            var principal = PrincipalInfo.GetPrincipal(false, false);
            

            // Only a caller whose SubDomainsLocalAdmin is null or empty may save; all others fall
            // through to the error reply.
            if (string.IsNullOrEmpty(principal.SubDomainsLocalAdmin))
            {
                
           

                string Addins = context.GetValue("SubDomainsAddins", "");

                // The JSON maps each subdomain key to a list of strings.
                var dict = JSONHelper.ToObject<Dictionary<string, List<string>>>(Addins);
                LicenseLogic.SaveSubDomainsAddins(dict);
                // The echo is the dictionary as parsed from the request, not reread from storage.
                string str = JSONHelper.ToJSONReadOnly(dict, true);
                context.Write(str);
            }
            else
            {

                var ret = new
                {
                    Error = "No Permission"

                };


                string str = JSONHelper.ToJSONReadOnly(ret, true);
                context.Write(str);
            }
        }
    }
}
