using System;
using System.Collections.Generic;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities.Tables;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    /// <summary>
    /// Builds one employee table for each requested delegate under a single viewer, view and
    /// optional query, and returns the collected list as JSON. Each delegate is loaded on its own,
    /// so a failure for one delegate does not stop the others.
    /// </summary>
    public class GetABManagersTablesHandler : HandlerBase
    {
        public override void HandleRequest(System.Web.HttpContext context)
        {
            var delegateIDs = context.GetValue("DelegateIDs", "[]").ToObject<List<long>>();
            long viewerID = context.GetValue("ViewerID", -1L);
            long viewID = context.GetValue("ViewID", -1L);
            // A missing Query stays null and is passed through as is.
            string query = context.GetValue("Query", (string)null);
            List<ABTable> result = new List<ABTable>();
            foreach (var delegateID in delegateIDs)
            {
                try
                {
                    ABTable employeeTable = DashboardModal.Modal.GetEmployeeTable(viewerID, delegateID, viewID, query);
                    result.Add(employeeTable);
                }
                catch (Exception e)
                {
                    Log.GetLog().Error("Error in GetEmployeeTable for delegateID: " + delegateID, e);
                }
            }

            string str = result.ToJSON();
            context.Write(str);
        }
    }
}
