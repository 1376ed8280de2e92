/*
 * Returns the grid data of one dashboard table as JSON. It reads the table type, the solution,
 * delegate, view, group and statistic ids, and a JSON query from the request. The table type's
 * name is looked up in two DashboardModal dictionaries, one that builds the table and one that
 * fetches its items; GetGridData fetches the items when the second has no entry. The view takes
 * its columns from the cached view and its query from the request.
 */
using System.Web;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using fastJSON;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class GetABTableItemsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            // The enum name becomes the dictionary key below. A number with no enum member, such
            // as 99, becomes the string "99" and finds a table builder only if one is registered
            // under that text.
            var tableType = (TableTypeEnum)context.GetValue("Type", 1);
            var solutionID = context.GetValue("SolutionID", -1);
            var delegateId = context.GetValue("DelegateID", -1);
            var viewID = context.GetValue("ViewID", -1);
            var groupID = context.GetValue("GroupID", -1);
            var statisticID = context.GetValue("StatisticID", -1);
            var queryJSON = context.GetValue("Query", "");
            var dashboardType = context.GetValue<ModuleTypeEnum>("DashboardType", ModuleTypeEnum.ClaimDashboard);
            var query = JSON.ToObject<QueryItem>(queryJSON);
            // The date range is recalculated before the query is placed in the view, so the item
            // fetch sees the updated dates.
            query.DateRange.RecalcDates();

            var user = PrincipalInfo.GetPrincipal(false, false);
            var settings = new SettingsTableItem();
            if (statisticID > 0)
            {
                var statistic = DashboardModal.Modal.GetStatistic(delegateId, statisticID, false);
                if (statistic != null)
                {
                    long fieldID;
                    // A SeriesField that is not a number leaves fieldID at 0, because TryParse
                    // sets its out value to 0 on failure.
                    long.TryParse(statistic.SeriesField, out fieldID);
                    settings.FieldID = fieldID;
                }
            }

            ABTable table = null;
            if (DashboardModal.Modal.TableDelegateDic.ContainsKey(tableType.ToString()))
            {
                var delegateMethod = DashboardModal.Modal.TableDelegateDic[tableType.ToString()];
                var cachedView = DashboardModal.Modal.GetView(delegateId, viewID);
                var view = new ViewItem { ViewID = viewID, Columns = cachedView.Columns, Query = query };
                // Dispatch mode is on only for the MyTasks dashboard type.
                bool dispachMode = dashboardType == ModuleTypeEnum.MyTasks;
                var items = DashboardModal.Modal.GetItemsForTableDelegateDic.ContainsKey(tableType.ToString()) ? DashboardModal.Modal.GetItemsForTableDelegateDic[tableType.ToString()](user.PrincipalID, delegateId, view, solutionID, dispachMode, groupID, statisticID, settings) : DashboardModal.Modal.GetGridData(user.PrincipalID, delegateId, view, solutionID, dispachMode, groupID, statisticID);
                table = delegateMethod(delegateId, items, view, settings);
            }
            else
            {
                // An unknown table type yields an empty ABTable, whose GridData is still
                // serialized and written.
                table = new ABTable();
            }

            var json = JSONHelper.ToJSON(table.GridData);
            // Only the table's GridData is sent, and IllegalCharacters.ReplaceJSON processes that
            // JSON text before it is written.
            json = IllegalCharacters.ReplaceJSON(json, true);

            context.Write(json);
        }
    }
}
