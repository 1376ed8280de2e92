/*
 * Adds HttpContext helpers that dashboard handlers use to read typed request parameters and to
 * write or log responses. Each typed GetValue turns its default into text, reads the raw value
 * through the Request indexer, and hands it to the matching StringExtensions parser, which falls
 * back to the default on bad input. Write and Debug log only when
 * DashboardStaticFields.LogServerResponse is on, while DebugLogin and Error always log. All
 * logging goes through a lazily cached server log.
 */
namespace SelraNia.Server.HttpHandlers.Dashboard
{
    using System.Web;
    using SelraNia.Common.Logging;
    using SelraNia.Server.Common.StaticFields;

    public static class HttpContextExtensions
    {
        private static SelraNia.Common.Logging.Log.InnerLog _Log = null;
        static public SelraNia.Common.Logging.Log.InnerLog Log {
            get
            {
                // Filled from Log.ServerLog on first use; without locking, concurrent first reads
                // may assign it more than once.
                if (_Log == null)
                {
                    _Log = SelraNia.Common.Logging.Log.ServerLog;
                }
                return _Log;
            }
        }

        public static string GetValue(this HttpContext context, string key, string defaultValue)
        {
            // The Request indexer searches the query string, form, cookies and server variables,
            // and a missing key gives null, which yields the default.
            return context.Request[key].GetValue(defaultValue);
        }

        public static int GetValue(this HttpContext context, string key, int defaultValue)
        {
            // A missing key returns the default's text, which parses back to the same number. For
            // example, a missing AttachID with -1 gives "-1" and then -1, and "abc" also gives -1
            // through the failed parse.
            return context.GetValue(key, defaultValue.ToString()).GetValue(defaultValue);
        }

        public static long GetValue(this HttpContext context, string key, long defaultValue)
        {
            return context.GetValue(key, defaultValue.ToString()).GetValue(defaultValue);            
        }
        public static bool GetValue(this HttpContext context, string key, bool defaultValue)
        {
            return context.GetValue(key, defaultValue.ToString()).GetValue(defaultValue);
        }
        public static System.DateTime GetValue(this HttpContext context, string key, System.DateTime defaultValue)
        {
            // The default's text comes from culture-dependent ToString and may not match the parse
            // formats, but a failed parse still returns the default.
            return context.GetValue(key, defaultValue.ToString()).GetValue(defaultValue);
        }

        public static T GetValue<T>(this HttpContext context, string key, T defaultValue=default(T)) where T : System.IConvertible
        {
            // Only IConvertible types are accepted here, and the raw text is converted by
            // StringExtensions.GetValue<T>.
            return context.GetValue(key, defaultValue.ToString()).GetValue<T>(defaultValue);
        }

        public static void Write(this HttpContext context, string str) 
        {
            if (StaticFields.DashboardStaticFields.LogServerResponse)
            {
                Log.Debug("Server Response: " + str);
            }
            context.Response.Write(str);
        }

        public static void Debug(this HttpContext context, long principalID, string JSON) 
        {
            if (StaticFields.DashboardStaticFields.LogServerResponse)
            {
                // The form body is URL-decoded so logged parameters read as plain text.
                var req = context.Server.UrlDecode(context.Request.Form.ToString());
                var debugStr = "DataHandler PrincipalID: " + principalID + ", Request:" + req + "\r\nJSON: " + JSON;
                Log.Debug(debugStr);
            }
        }

        public static void DebugLogin(this HttpContext context, long principalID, string JSON) 
        {
            // Only the Username form field is logged, not the whole form.
            var userName = context.Request.Form["Username"];
            var debugStr = "DataHandler PrincipalID: " + principalID + ", for Login User:" + userName + "\r\nJSON: " + JSON;
            Log.Debug(debugStr);
        }

        public static void Error(this HttpContext context, long principalID, string error) 
        {
            var req = context.Server.UrlDecode(context.Request.Form.ToString());
            var debugStr = "DataHandler PrincipalID: " + principalID + ", Request:" + req + "\r\nError: " + error;
            Log.Error(debugStr);
        }
    }
}
