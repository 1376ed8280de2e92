/*
 * Reads the edited item and its sub items from the request, decodes their HTML against the
 * delegate's templates, loads the stored item if one exists, and runs the pre-save calculation
 * over both before writing the item back.
 */
using System;
using System.Collections.Generic;
using System.Web;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;
using TemplateModal = SelraNia.Server.Data.Dashboard.TemplateModal;
using WebModal = SelraNia.Server.Data.Dashboard.WebModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
	// Recalculates the calculated fields of the item (and its sub items) the client is editing, as a save would,
	// and returns the item without saving it.
	public class CalculateItemFromClientHandler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			// A DelegateID that is absent or -1 falls back to the current principal's own ID.
			long delegateID = context.GetValue("DelegateID", -1L);
			if (delegateID == -1)
			{
				delegateID = PrincipalInfo.GetPrincipal(false, false).PrincipalID;
			}
			Item item = JSONHelper.ToObject<Item>(context.GetValue("Item", ""));
			// A SubItems value that is absent or null deserializes to null, so the sub items
			// carried inside Item are used instead.
			List<Item> subItems = JSONHelper.ToObject<List<Item>>(context.GetValue("SubItems", "null")) ?? item.SubItems;
			bool subItemsChanged = context.GetValue("SubItemsChanged", false);

			var templates = TemplateModal.Modal.GetTemplates(delegateID, false, false);
			// Decoding errors are only logged, so the calculation still runs on the undecoded
			// values.
			try
			{
				WebModal.Modal.DecodeHtml(delegateID, item, false, templates);
				WebModal.Modal.DecodeSubItemsHtml(delegateID, subItems, false, templates);
			}
			catch (Exception exc)
			{
				Log.GetLog().Error("CalculateItemFromClientHandler - Error decoding html for item: " + item.DocID, exc);
			}

			// A DocID of 0 or less marks a new item, which has no stored version to compare
			// against.
			Item oldItem = item.DocID > 0 ? WebModal.Modal.GetItem(delegateID, item.DocID, true) : null;

			WebModal.Modal.CalculateItemHierarchyBeforeSave(delegateID, ref item, oldItem, ref subItems, subItemsChanged);
			item.SubItems = subItems;

			context.Write(JSONHelper.ToJSON(item));
		}
	}
}
