using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    /// <summary>
    /// Stores a principal's column widths for a view and returns the resulting view as JSON. The
    /// width data is passed through as an opaque JSON string, and missing IDs default to -1.
    /// </summary>
    class SaveViewWidthHandler : HandlerBase
    {

        public override void HandleRequest(System.Web.HttpContext context)
        {
            ABViewWidth viewWidthSetting = new ABViewWidth
            {
                ViewID = context.GetValue("ViewID", -1),
                PrincipalID = context.GetValue("PrincipalID", -1L),
                widthJSON = context.GetValue("widthJSON", string.Empty)
            };
            ViewItem viewItem = DashboardModal.Modal.SaveViewWidth(viewWidthSetting);
            string resStr = JSONHelper.ToJSON(viewItem);
            context.Write(resStr);
        }
    }
}
