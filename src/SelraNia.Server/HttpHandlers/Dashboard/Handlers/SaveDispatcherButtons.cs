/*
 * Saves a delegate's dispatcher buttons and returns the saved list as JSON. Each posted button has
 * its description HTML-decoded. For buttons that do not use a fixed action but do name a template,
 * each non-empty field value is decoded too. The whole list then goes to the dispatcher data layer
 * in one call.
 */
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard;
using FieldValue = SelraNia.Shared.Web.Common.Entities.Templates.FieldValue;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveDispatcherButtonsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            long delegateID = context.GetValue("DelegateID", (long)-1);
            List<DispatcherButton> buttons = JSONHelper.ToObject<List<DispatcherButton>>(context.GetValue("Buttons", ""));
            // A DelegateID of -1, the default, means the current principal's own buttons.
            if (delegateID == -1)
            {
                PrincipalItem principalItem = SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.GetPrincipal(false, false);
                delegateID = (long)principalItem.PrincipalID;
            }
            foreach (DispatcherButton button in buttons)
            {
                if (button.ActionItem.Description != null)
                {
                    button.ActionItem.Description = HtmlHelper.DecodeHtml(button.ActionItem.Description);
                }

                bool UseFixedAction = false;
                // A null UseFixedAction counts as false, so such buttons have their field values
                // decoded.
                if (button.ActionItem.UseFixedAction != null)
                {
                    UseFixedAction = button.ActionItem.UseFixedAction.Value;
                }

                if (!UseFixedAction)
                {
                    // Only a template ID above 0 triggers decoding; a null or non-positive one
                    // leaves the field values as posted.
                    if (button.ActionItem.TemplateID != null && button.ActionItem.TemplateID > 0)
                    {
                        foreach (FieldValue fv in button.ActionItem.FieldsValues)
                        {
                            if (!String.IsNullOrEmpty(fv.Value))
                            {
                                fv.Value = HtmlHelper.DecodeHtml(fv.Value);
                            }
                        }
                    }
                }
            }
            // The list returned by SaveButtons replaces the posted one, so the response carries
            // what SaveButtons gave back rather than the posted objects.
            buttons = WebModal.DispatcherModal.SaveButtons(delegateID, buttons);

            string json = JSONHelper.ToJSON(buttons);
            context.Write(json);
        }
    }
}
