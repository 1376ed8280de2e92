/*
 * Returns the data for a single dashboard tile as JSON, with timing logged around the work. The
 * request supplies delegate, solution and team IDs plus one screen as a JSON object. An optional
 * ids parameter switches the lookup from the screen-based query to a given set of document IDs.
 * The start and end log lines carry the same identifying fields, so the two can be paired in the
 * server log.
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
    public class GetMultiDashboardOneTileDataHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {

            var delegateID = context.GetValue<long>("DelegateID", -1);
            var solutionID = context.GetValue<long>("SolutionID", -1);
            var teamID = context.GetValue<long>("TeamID", -1);
            var screenJson = context.GetValue("Screen", "{}");
            // A missing Screen parameter becomes "{}". The screen's ID, Name and Type, as
            // deserialized, are what the log lines below print.
            var screen = screenJson.ToObject<ScreenItem>();
            var ids = context.GetValue("ids", "");
            //log time of request
            System.Diagnostics.Stopwatch totalSW = System.Diagnostics.Stopwatch.StartNew();

            Log.GetLog().Info("## Start GetMultiDashboardOneTileDataHandler, delegateID: " + delegateID + 
                                                 ", solutionID: " + solutionID + 
                                                 ", teamID: " + teamID + 
                                                 ", screen: { ID: " + screen.ID + 
                                                 ", Name: " + screen.Name +
                                                 ", Type: " + screen.Type + " }");
            /// Get Tile Data
            TileData tileData = new TileData();

            // Any non-empty ids value is treated as a JSON array of document IDs; for example,
            // "[12,15]" gives a two-item list and uses the by-DocIDs call. An empty or absent
            // value uses the screen-only query instead.
            if (!string.IsNullOrEmpty(ids))
            {
                List<Int64> docIDs = ids.ToObject<List<Int64>>();
                tileData = DashboardModal.Modal.GetMultiDashboardOneTileDataByDocIDs(delegateID, screen, docIDs, solutionID, teamID);
            }
            else
            {
                tileData = DashboardModal.Modal.GetMultiDashboardOneTileData(delegateID, screen, solutionID, teamID);
            }

            // write result
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            var str = tileData.ToJSONReadOnlyNoNulls();
            // There are two timers. sw covers only the JSON serialization, while totalSW runs from
            // just after the request parameters are read up to this point.
            Log.GetLog().Info("timer ToJSONReadOnlyNoNulls: " + sw.Elapsed + "\n timer EndGetMultiDashboardOneTileDataHandler: " + totalSW.Elapsed);
            Log.GetLog().Info("## End GetMultiDashboardOneTileDataHandler, delegateID: " + delegateID +
                                                 ", solutionID: " + solutionID +
                                                 ", teamID: " + teamID +
                                                 ", screen: { ID: " + screen.ID +
                                                 ", Name: " + screen.Name +
                                                 ", Type: " + screen.Type + " }");

            context.Response.Headers.Add("Content-type", "text/json");
            context.Response.Headers.Add("Content-type", "application/json");
            context.Write(str);
        }
    }
}
