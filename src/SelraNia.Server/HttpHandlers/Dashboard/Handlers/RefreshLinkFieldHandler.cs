using SelraNia.Common.Logging;
using SelraNia.Server.Common.Helpers;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    /// <summary>
    /// Builds a display text for each requested document by filling a bookmark format with the
    /// document's values and those of its first parent. Items are loaded through systemPrincipal, a
    /// principal with ID 1 and the INTERNALADMIN role, not through the caller. Each entry is
    /// "text|DocID", and the entries are joined with "||" into one string that is sent as a single
    /// JSON string.
    /// </summary>
    class RefreshLinkFieldHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            List<long> docIDs = context.GetValue("docIDs", "[]").ToObject<List<long>>();
            long docId = context.GetValue("DocID", -1L);
            // When no format is given, the default refers to the document ID and subject
            // bookmarks.
            string formatStr = context.GetValue("Format", "[AB_DocID] - [AB_Subject]");
            List<string> formattedDoss = new List<string>();
            foreach (long itemId in docIDs)
            {
                Log.GetLog().Debug("Getting item " + itemId);
                PrincipalItem systemPrincipal = new PrincipalItem { PrincipalID = 1, Role = UserRoleEnum.INTERNALADMIN.ToString() };
                var item = Modal.GetItem(systemPrincipal, 1, itemId, true, -1, false);
                Item parentItem = null;
                // Only the first parent is used, and it is loaded only when the item has one.
                // Otherwise null is passed as the parent.
                if (item.ParentItems != null && item.ParentItems.Count > 0)
                {
                    parentItem = Modal.GetItem(systemPrincipal, 1, item.ParentItems[0].DocID, false, -1, false);
                }
                // With two items the result looks like "A|12||B|15". A "|" inside the formatted
                // text would therefore be hard to tell apart from the separators.
                formattedDoss.Add(ItemNumeratorHelper.Instance.ReplaceBookmarkValues(formatStr, item, parentItem, true)
                    + "|" + item.DocID);
            }

            string str = string.Join("||", formattedDoss).ToJSON();
            context.Write(str);
        }
    }
}
