/*
 * Returns an HTML preview of the document named by the documentID parameter, after checking that
 * the current user may view it.
 */
using System;
using System.Web;
using SelraNia.Common;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DocPreview;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Server.Data;

namespace SelraNia.Server.HttpHandlers
{
    internal class DocumentHandler : BaseHandler
    {
        protected override bool HandleRequest(HttpContext context, CommonSessionInfo session)
        {
            bool result = false;
            // A missing or non-numeric documentID is thrown as an error rather than returned as
            // false.
            if (long.TryParse(context.Request["documentID"], out long result2))
            {
                Doc doc = DocCache.GetDoc(result2);
                if (doc != null)
                {
                    if (doc.CanViewDoc)
                    {
                        CDocDataSet data = DataUtil.ConvertToClientDocDataSet(doc);
                        CDocPreview cDocPreview = new CDocPreview(true, false);
                        // The preview's user is the account ID that BaseHandler read from the
                        // request, not session.AccountID.
                        cDocPreview.UserID = accountID;
                        context.Response.ContentType = "text/html";
                        context.Response.Write(cDocPreview.GetHtml(data));
                        result = true;
                    }
                    else
                    {
                        // These are plain exceptions, not LogicException, so BaseHandler logs and
                        // swallows them and the client gets an empty response.
                        throw new Exception($"User {session.AccountID} has no rights to view document {result2}.");
                    }
                }
                else
                {
                    throw new Exception($"Document {result2} doesn't exists.");
                }
            }
            else
            {
                throw new Exception($"One or more wrong parameters were provided: {context.Request.QueryString}");
            }

            return result;
        }
    }
}
