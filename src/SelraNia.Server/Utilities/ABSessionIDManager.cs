/*
 * Extends the ASP.NET session ID manager and reimplements SaveSessionID explicitly. It keeps the
 * base behaviour and, when the base call added a cookie, fetches the session cookie from the
 * response.
 */
using System.Web.SessionState;
using System.Web.UI;
using System.Web;
using System.Web.Configuration;

namespace SelraNia.Server.Utilities
{
    public class ABSessionIDManager : System.Web.SessionState.SessionIDManager, System.Web.SessionState.ISessionIDManager
    {
        void System.Web.SessionState.ISessionIDManager.SaveSessionID(System.Web.HttpContext context, string id, out bool redirected, out bool cookieAdded)
        {
            // The out flags come straight from the base manager, so redirect and cookie behaviour
            // stay unchanged.
            base.SaveSessionID(context, id, out redirected, out cookieAdded);
            if(cookieAdded)
            { 
                string cookieName = "ASP.NET_SessionId";
                HttpCookie cookie = context.Response.Cookies[cookieName];
            }
        }
    }
}
