/*
 * Defines the abstract base that dashboard handlers derive from, each overriding HandleRequest to
 * process one HttpContext, plus a base entity carrying a string Key.
 */
namespace SelraNia.Server.HttpHandlers.Dashboard
{
    using System.Collections.Generic;
    using System.Web;
    using SelraNia.Common.Logging;
    using ICollection = System.Collections.ICollection;

    public abstract class HandlerBase
    {
        public abstract void HandleRequest(HttpContext context);
    }

    public abstract class HandlerEntityBase
    {
        public string Key { get; set; }
    }
}
