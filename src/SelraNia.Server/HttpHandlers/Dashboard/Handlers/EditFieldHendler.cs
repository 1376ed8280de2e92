/*
 * Sets one field to a new value on several documents at once and returns the updated items as
 * JSON. If a comment is sent, it is first recorded on the first document. A FieldUpdate is built
 * from the principal, delegate, IDs, field name and value, and its Items are what the client
 * receives.
 */
using System.Linq;
using System.Web;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class EditFieldHendler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // DocIDs is a comma-separated string: "12,34," yields [12, 34]. Empty entries are
            // dropped, but any entry that is not a number makes long.Parse throw.
            long[] docIds = context.GetValue("DocIDs", "").Split(new[] { ","}, System.StringSplitOptions.RemoveEmptyEntries).Select(x => long.Parse(x)).ToArray();
            long delegateID = context.GetValue("DelegateID", -1);
            string fieldName = context.GetValue("FieldName", "");
            string fieldValue = context.GetValue("FieldValue", "");
            string comment = context.GetValue("comment", "");

            PrincipalItem principal = PrincipalInfo.GetPrincipal();

            // A DelegateID of -1 means the user acts for themselves, so the principal's own ID is
            // used instead.
            delegateID = delegateID == -1 ? principal.PrincipalID : delegateID;

            if (!string.IsNullOrEmpty(comment))
            {
                comment = HtmlHelper.DecodeHtml(comment);
                // The decoded comment is attached only to docIds[0], and this happens before the
                // field update runs.
                Modal.CommentItem(principal.PrincipalID, delegateID, docIds[0], comment);
            }

            var update = new FieldUpdate(
                principal.PrincipalID, delegateID, docIds, fieldName, fieldValue);

            var result = update.Items;
            string json = JSONHelper.ToJSON(result);

            context.Write(json);
        }
    }
}
