/*
 * Returns the document IDs behind one dashboard tile, as JSON. Besides the delegate, solution and
 * team IDs and a screen object, the request can carry affecting document IDs, a JSON list of
 * conditions and a count. All of these are forwarded to GetMultiDashboardOneTileDocIDs. Log lines
 * bracket the work, together with a serialization timer and a total timer that starts after the
 * screen is parsed.
 */
using System;
using System.Collections.Generic;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetMultiDashboardOneTileDocIDsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {

            var delegateID = context.GetValue<long>("DelegateID", -1);
            var solutionID = context.GetValue<long>("SolutionID", -1);
            var teamID = context.GetValue<long>("TeamID", -1);
            var screenJson = context.GetValue("Screen", "{}");
            var screen = screenJson.ToObject<ScreenItem>();
            //log time of request
            System.Diagnostics.Stopwatch totalSW = System.Diagnostics.Stopwatch.StartNew();

            Log.GetLog().Info("## Start GetMultiDashboardOneTileDocIDsHandler " + 
                                                 ", delegateID: " + delegateID +
                                                 ", screen: { ID: " + screen.ID +
                                                 ", Name: " + screen.Name +
                                                 ", Type: " + screen.Type + " }");
            // AffectingDocIDs defaults to "[]", so an absent parameter reaches the modal as an
            // empty list rather than null.
            var affectingNLevels = context.GetValue("AffectingDocIDs", "[]");

            List<long> affectingDocIDs = affectingNLevels.ToObject<List<Int64>>();
            var condString = context.GetValue("Conditions", "");

            // Unlike the other lists, conditions stays null when the parameter is missing or
            // empty, so in that case the modal receives null and not an empty list.
            List<Condition> conditions = null;
            if (!string.IsNullOrEmpty(condString))
            {
                conditions = condString.ToObject<List<Condition>>();
            }

            // count defaults to 0. It is the last argument of the doc-ID lookup, after the parsed
            // screen, the affecting IDs and the conditions.
            var count = context.GetValue("count", 0);
            //get nlevels docIDs for one tile
            List<Int64> docIDs = DashboardModal.Modal.GetMultiDashboardOneTileDocIDs(delegateID, screen, solutionID, teamID, affectingDocIDs, conditions, count);


            
            // write result


            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            var str = docIDs.ToJSONReadOnlyNoNulls();
            Log.GetLog().Info("timer ToJSONReadOnlyNoNulls: " + sw.Elapsed + "\n timer EndGetMultiDashboardOneTileDataHandler: " + totalSW.Elapsed);
            Log.GetLog().Info("## End GetMultiDashboardOneTileDocIDsHandler , delegateID: " + delegateID +
                                                 ", screen: { ID: " + screen.ID +
                                                 ", Name: " + screen.Name +
                                                 ", Type: " + screen.Type + " }");
            context.Response.Headers.Add("Content-type", "text/json");
            context.Response.Headers.Add("Content-type", "application/json");
            context.Write(str);
        }
    }
}
