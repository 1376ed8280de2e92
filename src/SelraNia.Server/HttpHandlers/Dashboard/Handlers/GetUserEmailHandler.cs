/*
 * Writes the email address of the principal given by UserID (default -1) straight to the response,
 * without any JSON serialization.
 */
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Data.Dashboard;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal;


namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetUserEmailHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            var userID = context.GetValue<long>("UserID", -1L);
            var email = DashboardModal.Modal.GetPrincipalEmail(userID);

            context.Write(email);
        }
    }
}
