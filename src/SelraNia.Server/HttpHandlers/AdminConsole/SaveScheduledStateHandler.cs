/*
 * Sets the trigger state of scheduled (QRTZ_RT_TRIGGERS) and recurrent (QRTZ_SR_TRIGGERS) jobs to
 * WAITING or PAUSED for the administrator role only. Four JSON arrays of trigger names are read,
 * and a batch of up to four UPDATE statements is built with numbered parameters. The batch runs in
 * one Execute call, and feature usage is logged per ID. The response is always a true message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Server.AdminConsole.Security;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.Logic;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using cm = SelraNia.Shared.Web.Common.Helpers.ClientMessage<bool>;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    public class SaveScheduledStateHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SecurityHelper.RestrictAccessToAdministratorOnly();
            string scheduledWaiting = context.GetValue<string>("scheduledWaiting", "[]");
            // Each list defaults to "[]", so a missing parameter simply contributes no statement.
            List<string> schedJobIDsWaiting = JSONHelper.ToObject<List<string>>(scheduledWaiting);

            string scheduledPaused = context.GetValue<string>("scheduledPauged", "[]");
            List<string> schedJobIDsPaused = JSONHelper.ToObject<List<string>>(scheduledPaused);

            string reccurrentWaiting = context.GetValue<string>("recurrentWaiting", "[]");
            List<string> recJobIDsWaiting = JSONHelper.ToObject<List<string>>(reccurrentWaiting);

            string recurrentPaused = context.GetValue<string>("recurrentPauged", "[]");
            List<string> recJobIDsPaused = JSONHelper.ToObject<List<string>>(recurrentPaused);

            // All statements share one query string and one parameter list, so placeholder numbers
            // continue across statements instead of restarting at @0.
            var db = Modal.GetDB();
            var query = "";
            var parameters = new List<object>();
            if (schedJobIDsWaiting.Count > 0)
            {
                // String.Join enumerates the Select at once, so each name is added to parameters
                // while its placeholder is written. With waiting ["a","b"] this yields "IN
                // (@0,@1)".
                query += "UPDATE QRTZ_RT_TRIGGERS SET TRIGGER_STATE = 'WAITING' " +
                        "WHERE TRIGGER_NAME IN (" + String.Join(",", schedJobIDsWaiting.Select(x => AddParameter(parameters, x))) + ")";
                foreach (var jobID in schedJobIDsWaiting)
                {
                    FeatureLogic.Instance.LogFeatureUsage(FeatureCode.BusinessRule_SetStatusWaiting, jobID);
                }
            }

            if (schedJobIDsPaused.Count > 0)
            {
                // The leading space keeps this statement apart from the previous one in the batch;
                // with one earlier statement of two names, this list starts at @2.
                query += " " +
                        "UPDATE QRTZ_RT_TRIGGERS SET TRIGGER_STATE = 'PAUSED' " +
                         "WHERE TRIGGER_NAME IN (" + String.Join(",", schedJobIDsPaused.Select(x => AddParameter(parameters, x))) + ")";

                foreach (var jobID in schedJobIDsPaused)
                {
                    FeatureLogic.Instance.LogFeatureUsage(FeatureCode.BusinessRule_SetStatusWaiting, jobID);
                }
            }

            if (recJobIDsWaiting.Count > 0)
            {
                query += " " +
                        "UPDATE QRTZ_SR_TRIGGERS SET TRIGGER_STATE = 'WAITING' " +
                        "WHERE TRIGGER_NAME IN (" + String.Join(",", recJobIDsWaiting.Select(x => AddParameter(parameters, x))) + ")";

                foreach (var jobID in recJobIDsWaiting)
                {
                    FeatureLogic.Instance.LogFeatureUsage(FeatureCode.BusinessRule_SetStatusWaiting, jobID);
                }
            }

            if (recJobIDsPaused.Count > 0)
            {
                query += " " +
                        "UPDATE QRTZ_SR_TRIGGERS SET TRIGGER_STATE = 'PAUSED' " +
                         "WHERE TRIGGER_NAME IN (" + String.Join(",", recJobIDsPaused.Select(x => AddParameter(parameters, x))) + ")";

                foreach (var jobID in recJobIDsPaused)
                {
                    FeatureLogic.Instance.LogFeatureUsage(FeatureCode.BusinessRule_SetStatusWaiting, jobID);
                }
            }
            
            // When all four lists are empty, no database call is made, but the response is still
            // true.
            if (!string.IsNullOrEmpty(query))
            {
                db.Execute(query, parameters.ToArray());
            }

            var output = new cm(true);
            var res = JSONHelper.ToJSONReadOnly(output, true);
            context.Write(res);
        }

        private static string AddParameter(List<object> parameters, string value)
        {
            parameters.Add(value);
            return "@" + (parameters.Count - 1);
        }
    }
}
