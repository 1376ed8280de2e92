/*
 * Writes, as plain comma-separated text such as "3,7", the IDs of the templates for which a given
 * user is a process manager. It first sets the thread session from the logged-in principal's ID
 * and the requested user ID. It then loads that user's templates and principal record and tests
 * each template with IsProcessManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.DirectoryServices.ActiveDirectory;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Server.Data.Dashboard;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal;
using TemplateModal = SelraNia.Server.Data.Dashboard.TemplateModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class ProcessManagerOfHandler :  HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            int userId = context.GetValue("UserID", -1);

            // determine user from logged in user
            PrincipalItem loggedInPrincipal = PrincipalInfo.GetPrincipal(false, false);
            PrincipalInfo.SetThreadSession(loggedInPrincipal.PrincipalID, userId);

            TemplatesFields templates = TemplateModal.Modal.GetTemplates(userId, true, false);

            PrincipalItem user = DashboardModal.Modal.GetPrincipal(userId, false, false);
            List<long> TemplateIDs = new List<long>();
            foreach (Template templ in templates.Templates)
            {
                // Each template ID is added at most once, even if the template list repeats it. If
                // no template matches, an empty string is written.
                if (!TemplateIDs.Contains(templ.TemplateID))
                {
                    if (templ.IsProcessManager(user))
                    {
                        TemplateIDs.Add(templ.TemplateID);
                    }
                }
            }
            context.Write(string.Join(",", TemplateIDs.ToArray()));
        }
    }
}
