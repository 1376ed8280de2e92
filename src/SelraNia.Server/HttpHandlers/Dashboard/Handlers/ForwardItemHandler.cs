/*
 * Forwards a document to recipients for a delegate. The raw recipient string first goes through
 * PublishItem.CreateUsersIfNotExsits, and the comma list it returns is parsed into IDs. Those IDs,
 * the comment and three flags are passed to Modal.ForwardItem, and the resulting Item is returned
 * as JSON.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class ForwardItemHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", -1L);
            long docID = context.GetValue("DocID", -1L);
            string recipientIDs = context.GetValue("RecipientsIDs", "");
            PublishItem publishModal = new PublishItem();
            // The returned string replaces the one read from the request and is the only source of
            // recipient IDs below.
            recipientIDs = publishModal.CreateUsersIfNotExsits(recipientIDs, delegateID);
            List<string> names = recipientIDs.Split(new[] { "," }, System.StringSplitOptions.RemoveEmptyEntries).ToList<string>();
            List<long> recipientIds = new List<long>();
            // Entries that are not valid longs are skipped without error: "4,x,7" gives [4, 7].
            names.ForEach(strID =>
            {
                long lID;
                if (long.TryParse(strID, out lID))
                {
                    recipientIds.Add(lID);
                }
            });

            string comment = context.GetValue("Comment", "");
            bool dispatcherMode = context.GetValue("DispatcherMode", false);
            bool addUserAsCc = context.GetValue("AddUserAsCC", false);
            bool addUserToFutureRecipients = context.GetValue("AddUserToFutureRecipients", false);

            PrincipalItem principal = PrincipalInfo.GetPrincipal();

            // Both the logged-in principal's ID and DelegateID are passed. Unlike several other
            // handlers, a DelegateID of -1 is not replaced by the principal's ID here.
            Item item = Modal.ForwardItem(principal.PrincipalID, delegateID, docID, comment, recipientIds, dispatcherMode, addUserAsCc, addUserToFutureRecipients);

            string json = JSONHelper.ToJSON(item);
            
            context.Write(json);
        }
    }
}
