/*
 * Rewrites the dashboard cookie with a new module type while keeping the other values read back
 * from the current cookie, then answers with a JSON object whose text is true.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveCookie : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            ModuleTypeEnum type = context.GetValue<ModuleTypeEnum>("DashboardType", ModuleTypeEnum.dashboard);
            long rResult;
            long nResult;
            long pResult;
            long cookieSResult;
            // sResult starts at -2, so the check below always copies the cookie's value. It is
            // then set to -1 unless the requested type is reports, so a dashboard request stores
            // -1.
            long sResult = -2;
            long langResult;
            ModuleTypeEnum typeResult;
            SelraNia.Server.Data.Dashboard.DashboardModal.Modal.GetCookie(out rResult, out nResult, out pResult, out cookieSResult, out typeResult, out langResult);
            if (sResult == -2)
                sResult = cookieSResult;

            if (type != ModuleTypeEnum.reports)
            {
                sResult = -1;
            }

            // The cookie's stored type (typeResult) is not written back; the requested type
            // replaces it.
            SelraNia.Server.Data.Dashboard.DashboardModal.Modal.SaveCookie(context, rResult, nResult, pResult, sResult, type, langResult);
            var item = new { text = true };
            context.Write(JSONHelper.ToJSONReadOnly(item, true));
        }
    }
}
