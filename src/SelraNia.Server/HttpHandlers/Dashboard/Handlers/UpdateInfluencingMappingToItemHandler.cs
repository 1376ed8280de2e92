/*
 * Refreshes an item's influencing fields from its template and returns the item as JSON, whether
 * or not it changed. The template is looked up only when the item names one with a positive ID.
 * Any exception in that lookup or update is logged with the item and swallowed, so the client
 * still gets the item.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Web;
using ItemModal = SelraNia.Server.Data.Dashboard.ItemModal;
using TemplateModal = SelraNia.Server.Data.Dashboard.TemplateModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    class UpdateInfluencingMappingToItemHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            string itemStr = context.GetValue("Item", "");
            Item item = JSONHelper.ToObject<Item>(itemStr);
            PrincipalItem principal = PrincipalInfo.GetPrincipal();
            try
            {
                Log.GetLog().DebugFormat("UpdateInfluencingMappingToItem Entering. docID:{0} , principalID:{1}", item.DocID, principal.PrincipalID);
                if (item.Template != null && item.Template.ID > 0)
                {
                    // A null template is only logged at debug level and leaves the item as it was.
                    Shared.Web.Common.Entities.Templates.FullTemplate template = TemplateModal.Modal.GetTemplate(principal, 1, item.Template.ID);
                    if (template != null)
                    {
                        // Works on the deserialized item itself, and that same item object is what
                        // gets serialized at the end.
                        ItemModal.Modal.UpdateInfluencingFieldsTablesToItem(item, template);
                    }
                    else
                     {
                        Log.GetLog().DebugFormat("This template does not exist. templateID:{0}, principalID:{1}, docID:{2}", item.Template.ID, principal.PrincipalID, item.DocID);
                    }
                }
                Log.GetLog().Debug("UpdateInfluencingMappingToItem Exiting.");
            }
            catch(Exception ex)
            {
                Log.GetLog().Error("UpdateInfluencingMappingToItem failed!. item:" + JSONHelper.ToJSON(item), ex);
            }

            var result = JSONHelper.ToJSONReadOnly(item, true);
            context.Write(result);
        }
    }
}
