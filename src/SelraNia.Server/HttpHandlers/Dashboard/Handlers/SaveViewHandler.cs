/*
 * Creates or saves a dashboard view and, when CopyViewInfo is present, carries a source view's
 * rights and optionally its items over to it. The view is saved first because the copy steps need
 * the view ID that SaveView returns. Rights are duplicated directly, while item copying is handed
 * to AddToQueue.
 */
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using static SelraNia.Server.Data.Dashboard.DuplicateViewLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using DashboardModal = SelraNia.Server.Data.Dashboard.DashboardModal;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class SaveViewHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            PrincipalItem sourcePrincipal = PrincipalInfo.GetPrincipal();
            string queryStr = context.GetValue("Query", "{}");
            string columnsStr = context.GetValue("Columns", "[]");
            string copyViewInfoStr = context.GetValue("CopyViewInfo", "{}");
            int groupID = context.GetValue("GroupID", -1);
            int stageID = context.GetValue("StageID", -1);
            CopyItemsTypeEnum copyItemsType;
            // An empty or unknown CopyItemsType leaves copyItemsType at the enum's default value,
            // because TryParse's result is not checked.
            System.Enum.TryParse(context.GetValue("CopyItemsType", ""), out copyItemsType);
            QueryItem query = JSONHelper.ToObject<QueryItem>(queryStr);
            List<ColumnItem> columns = JSONHelper.ToObject<List<ColumnItem>>(columnsStr);
            CopyViewInfo copyViewInfo = JSONHelper.ToObject<CopyViewInfo>(copyViewInfoStr);
            ViewItem view = new ViewItem()
            {
                ViewID = context.GetValue("ViewID", -1),
                Name = context.GetValue("Name", string.Empty),
                CreatedBy = context.GetValue("CreatedBy", -1),
                CreatedOn = System.DateTime.Now,
                IsPublic = context.GetValue("IsPublic", false),
                IsFavorite = context.GetValue("IsFavorite", true),
                IsCopyItems = context.GetValue("IsCopyItems", true),
                CopyItemsType = copyItemsType,
                Query = query,
                Columns = columns,
                Lang = context.GetValue("Lang", string.Empty)
            };

            // groupID and stageID default to -1 when absent, and only SaveView uses them.
            view = DashboardModal.Modal.SaveView(view, groupID, stageID);

            // Duplicate view rights to the new view
            if (copyViewInfo != null)
            {
                // The target is overwritten with the saved view's ID, so any TargetViewID sent by
                // the client has no effect.
                copyViewInfo.TargetViewID = view.ViewID;
                DashboardModal.Modal.DuplicateViewRights(view.CreatedBy, copyViewInfo.SourceViewID, copyViewInfo.TargetViewID);

                // Duplicate items from one view to another ?
                if (copyViewInfo.CopyItemsType != CopyItemsTypeEnum.None)
                {
                    // Item copying is driven by CopyViewInfo's own CopyItemsType, not by the
                    // view's CopyItemsType parsed above. The queue call receives the caller's ID
                    // and the view's creator as separate arguments.
                    Modal.AddToQueue(sourcePrincipal.PrincipalID, view.CreatedBy, copyViewInfo);
                }
            }
            var result = JSONHelper.ToJSON(view);
            context.Write(result);
        }
    }
}
