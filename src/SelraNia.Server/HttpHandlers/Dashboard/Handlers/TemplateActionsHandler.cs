/*
 * Runs one named template action, SetActive or SetIsFavorite, chosen by SubKey, and returns its
 * boolean outcome as JSON.
 */
using System;
using System.Collections.Generic;
using System.Web;
using static SelraNia.Server.Data.Dashboard.TemplateModal;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class TemplateActionsHandler : HandlerBase
    {
        /// <summary>
        /// Maps each SubKey to a TemplateModal method that takes delegate ID, template ID and the
        /// flag; adding an action needs only a new entry.
        /// </summary>
        private Dictionary<string, Func<long, long, bool, bool>> ActionsDic = new Dictionary<string, Func<long, long, bool, bool>>
        {
            { "SetActive", Modal.SetActive },
            { "SetIsFavorite", Modal.SetIsFavorite }
        };

        public override void HandleRequest(HttpContext context)
        {
            string subKey = context.GetValue("SubKey", "");
            long delegateId = context.GetValue("DelegateID", -1L);
            long templateId = context.GetValue("TemplateID", -1L);
            bool val = context.GetValue("IsTrue", true);
            bool actionResult = false;

            // An unknown or missing SubKey runs nothing and answers Result false. IsTrue defaults
            // to true.
            if (ActionsDic.ContainsKey(subKey))
            {
                actionResult = ActionsDic[subKey](delegateId, templateId, val);
            }

            var boolResult = new { Result = actionResult };

            string finalResponse = JSONHelper.ToJSON(boolResult);
            context.Write(finalResponse);
        }
    }
}
