/*
 * An abstract base for admin-console HTTP handlers. It redeclares HandleRequest as abstract and
 * marks that declaration with the RestrictAccessToAllAdministrators attribute, using
 * SecurityAction.PermitOnly.
 */
using System.Security.Permissions;
using System.Security.Principal;
using System.Web;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities.Base;
using AdminModal = SelraNia.Server.AdminConsole.Modal.WebModal.Modal;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{ 
	public abstract class HandlerAdminBase : HandlerBase
    {
		 
        [RestrictAccessToAllAdministrators(SecurityAction.PermitOnly)]
        public override abstract void HandleRequest(HttpContext context);
        
    }
}
