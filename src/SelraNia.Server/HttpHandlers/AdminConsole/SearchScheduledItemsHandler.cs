/*
 * Lists the triggers of one scheduler table for the administrator role only, reporting each
 * trigger's name, whether its state is WAITING and a number taken from its group name. Rows whose
 * group name does not fit the expected dash-separated form are left out.
 */
using System;
using System.Collections.Generic;
using System.Web;
using SelraNia.Server.AdminConsole.Security;
using static SelraNia.Server.Data.Dashboard.WebModal;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
    /// <summary>
    /// Row shape for the query below; properties are filled by matching the column aliases ID,
    /// Creator and Enabled.
    /// </summary>
    internal class ScheduledIDStatus
    {
        public string ID { get; set; }
        public bool Enabled { get; set; }
        public string Creator { get; set; }
    }

    public class SearchScheduledItemsHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SecurityHelper.RestrictAccessToAdministratorOnly();
            int type = context.GetValue("Type", 0);
            string tablename = "QRTZ_RT_TRIGGERS";
            // Type 0 (the default) reads QRTZ_RT_TRIGGERS; any other value reads QRTZ_SR_TRIGGERS.
            if (type != 0)
            {
                tablename = "QRTZ_SR_TRIGGERS";
            }

            // The CASE expression gives 1 only for WAITING and 0 for every other state, cast to
            // BIT so it maps onto the bool Enabled.
            string query = "SELECT TRIGGER_NAME AS ID, TRIGGER_GROUP AS Creator, Cast(Case " +
            "When TRIGGER_STATE = 'WAITING' Then 1 " +
            "ELSE 0 " +
			"END " +
			"AS BIT) AS Enabled FROM " + tablename;

            var db = Modal.GetDB();
            var res = db.Fetch<ScheduledIDStatus>(query);

            var filterIDs = new List<ScheduledIDStatus>();

            foreach (var r in res)
            {
                var creatorSplit = r.Creator.Split('-');
                int subDomainID = -1;
                // A row is kept only when its group has more than two dash-separated parts and the
                // second part is an int: "x-12-y" gives "12", while "x-12" and "x-ab-y" are
                // dropped.
                if (creatorSplit.Length > 2 && int.TryParse(creatorSplit[1], out subDomainID))
                {
                    // Creator is replaced by just the parsed number.
                    filterIDs.Add(new ScheduledIDStatus { ID = r.ID, Creator = subDomainID.ToString(), Enabled = r.Enabled });
                }
            }

            var output = JSONHelper.ToJSON(filterIDs);
            context.Write(output);
        }
    }
}
