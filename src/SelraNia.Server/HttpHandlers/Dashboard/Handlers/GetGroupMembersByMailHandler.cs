/*
 * Looks up the email addresses of a group's members by the group's mail address (GroupMail, which
 * defaults to an empty string) through Modal.GetGroupMembersByMail. It writes the addresses as a
 * JSON string array.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Data.Dashboard;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetGroupMembersByMailHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            string groupMail = context.GetValue("GroupMail", "");

            List<string> emails = Modal.GetGroupMembersByMail(groupMail);

            var str = emails.ToJSON();
            context.Write(str);
        }
    }
}
