/*
 * Clears server-side caches: the solution cache, the static fields and the two cached
 * monitored-principal entries. It then answers with a JSON object whose text is "Done", and no
 * request values are read.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Web;

namespace SelraNia.Server.HttpHandlers.Dashboard.Handlers
{
    public class ResetHandler : HandlerBase
    {
        public override void HandleRequest(HttpContext context)
        {
            SelraNia.Shared.Web.Common.Entities.EntityBaseCache<SelraNia.Shared.Web.Common.Entities.SolutionItem>.Reset();
            SelraNia.Server.Common.StaticFields.StaticFields.Reset();
            // The list and the ID set are kept under separate keys in differently typed generic
            // caches, so each needs its own RemoveItem call.
            SelraNia.Shared.Web.Common.Entities.EntityBaseCache<List<Shared.Web.Common.Entities.IDNameItem>>.RemoveItem("MonitoredPrincipals");
            SelraNia.Shared.Web.Common.Entities.EntityBaseCache<HashSet<long>>.RemoveItem("MonitoredPrincipalsSet");
            var item = new { text = "Done" };
            var json = SelraNia.Shared.Web.Common.Helpers.JSONHelper.ToJSONReadOnly(item, true);
            context.Write(json);
        }
    }
}
