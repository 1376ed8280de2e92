/*
 * Moves comments for a delegate. A document ID, a JSON list of document IDs and a JSON list of
 * activity IDs are handed to Modal.MoveComments, and the integrated activity IDs it returns are
 * written as JSON.
 */
using System;
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Data.Dashboard;
namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class MoveCommentsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {

            var delegateID = context.GetValue("DelegateID", -1L);
            var docID = context.GetValue("DocID", -1L);
            // Both lists default to "[]", so an absent parameter reaches MoveComments as an empty
            // list rather than null.
            var docIDsString = context.GetValue("DocIDs", "[]");
            var activitiesIDsString = context.GetValue("ActivitiesIDs", "[]");
            List<long> docIDs;
            List<long> activitiesIDs;

            docIDs = docIDsString.ToObject<List<Int64>>();
            activitiesIDs = activitiesIDsString.ToObject<List<Int64>>();
            

            var integratedActivitiesIDs = Modal.MoveComments(delegateID, docID, docIDs, activitiesIDs);
            
            var str = integratedActivitiesIDs.ToJSON();
            context.Write(str);
        }
    }
}
