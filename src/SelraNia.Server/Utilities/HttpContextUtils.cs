/*
 * Copies selected parts of the current ASP.NET request (cookies, server variables, headers, mapped
 * paths, referrer form id, identity) into a string-keyed dictionary and parks it in a named thread
 * data slot, so code running later on the same thread can read request data without
 * HttpContext.Current. SetHttpContextDataToCurrentThread must run first on that thread; until then
 * GetContextParamsFromThread returns null and GetParameterFromContextParams returns its default. A
 * dictionary built on one thread can be handed to another thread's Set call, because the slot
 * holds a separate value per thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using SelraNia.Common;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Extensions;
using static SelraNia.Server.Data.Dashboard.SettingsModal;

namespace SelraNia.Server.Utilities
{
    public static class HttpContextUtils
    {
        private const string HttpContextParamsSlot = "HttpContextParams";
        private const string CookieName = "L";
        private const string ABSaveView = "ABSaveView";
        private const string ABUsers = "ABUsers";
        private const string AuthUser = "AUTH_USER";
        private const string HttpXForwardedFor = "HTTP_X_FORWARDED_FOR";
        private const string RemoteAddr = "REMOTE_ADDR";
        private const string IfModifiedSince = "If-Modified-Since";
        private const string ABSID = "ABSID";

        /// <summary>
        /// With no argument the dictionary is built from the request now being served; on a thread
        /// with no HttpContext that yields an empty dictionary, which still replaces whatever the
        /// slot held.
        /// </summary>
        public static void SetHttpContextDataToCurrentThread(Dictionary<string, object> contextParams = null)
        {
            if (contextParams == null)
            {
                contextParams = CreateContextParamsFromHttpContextCurrent();
            }
            #region set params data to the current thread

            var containerSlot = Thread.GetNamedDataSlot(HttpContextParamsSlot);
            Thread.SetData(containerSlot, contextParams);

            #endregion set params data to the current thread
        }

        /// <summary>
        /// Falls back to defaultValue when nothing was stored on this thread, the key is absent or
        /// its value is null; otherwise the stored object is cast to T, so the type must match what
        /// was stored: "ExternalFormID" holds a boxed long, and asking for it as int throws
        /// InvalidCastException.
        /// </summary>
        public static T GetParameterFromContextParams<T>(string key, T defaultValue = default(T))
        {
            T res = defaultValue;

            var containerSlot = Thread.GetNamedDataSlot(HttpContextParamsSlot);

            if (containerSlot != null)
            {
                object tempContext = Thread.GetData(containerSlot);
                if (tempContext != null)
                {
                    var contextParams = tempContext as Dictionary<string, object>;

                    if (contextParams.ContainsKey(key))
                    {
                        var x = contextParams[key];
                        if (x != null)
                        {
                            res = (T)x;
                        }
                    }
                }
            }

            return res;
        }

        public static Dictionary<string, object> GetContextParamsFromThread()
        {
            Dictionary<string, object> contextParams = null;

            var containerSlot = Thread.GetNamedDataSlot(HttpContextParamsSlot);

            if (containerSlot != null)
            {
                object tempContext = Thread.GetData(containerSlot);
                if (tempContext != null)
                {
                    contextParams = tempContext as Dictionary<string, object>;
                }
            }

            return contextParams;
        }

        /// <summary>
        /// Keys go in through Dictionary.Add, which throws on a duplicate, so any new entry needs a
        /// key not used below; absent cookies, server variables and headers are still added, with
        /// null values.
        /// </summary>
        public static Dictionary<string, object> CreateContextParamsFromHttpContextCurrent()
        {
            var contextParams = new Dictionary<string, object>();

            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                if (HttpContext.Current.Request.Cookies != null)
                {
                    contextParams.Add(CookieName, HttpContext.Current.Request.Cookies[CookieName]);
                    contextParams.Add(ABSaveView, HttpContext.Current.Request.Cookies[ABSaveView]);
                    contextParams.Add(ABUsers, HttpContext.Current.Request.Cookies[ABUsers]);
                }

                if (HttpContext.Current.Request.ServerVariables != null)
                {
                    contextParams.Add(AuthUser, HttpContext.Current.Request.ServerVariables[AuthUser]);
                    contextParams.Add(HttpXForwardedFor, HttpContext.Current.Request.ServerVariables[HttpXForwardedFor]);
                    contextParams.Add(RemoteAddr, HttpContext.Current.Request.ServerVariables[RemoteAddr]);

                    // When the LoginHeader server setting names a server variable, that variable's
                    // value is stored under the fixed key "LoginHeader", not under its own name.
                    var headername = Modal.GetServerSettings("LoginHeader", "");
                    if (!string.IsNullOrEmpty(headername))
                    {
                        contextParams.Add("LoginHeader", HttpContext.Current.Request.ServerVariables[headername]);
                    }
                }

                if (HttpContext.Current.Request.Headers != null)
                {
                    contextParams.Add(IfModifiedSince, HttpContext.Current.Request.Headers[IfModifiedSince]);
                    contextParams.Add(ABSID, HttpContext.Current.Request.Headers[ABSID]);
                }

                if (HttpContext.Current.Server != null)
                {
                    contextParams.Add("MappedPathTilde", HttpContext.Current.Server.MapPath("~"));
                    // what MapPath("..") and MapPath("../Logs") name: the folder above the request's (for DataHandler/DataHandler.ashx
                    // the application's own) and its Logs; taken as the parent of MapPath("./"), which Mono maps at any depth
                    string prev = System.IO.Path.GetDirectoryName(HttpContext.Current.Server.MapPath("./").TrimEnd('\\', '/'));
                    contextParams.Add("MappedPathPrev", prev);
                    contextParams.Add("MappedPathPrevLogs", System.IO.Path.Combine(prev, "Logs"));
                    contextParams.Add("MappedPathDownload", HttpContext.Current.Server.MapPath("Downloads.xml"));
                }

                if (HttpContext.Current.Request.UrlReferrer != null)
                {
                    string absoluteUri = HttpContext.Current.Request.UrlReferrer.AbsoluteUri;
                    // Only a query string that starts with FormID matches. For a referrer ending
                    // in "?FormID=42", 42 is stored as a long; for "?FormID=42&x=1" the parse
                    // fails and ExternalFormID is left out, yet IsExternalForm is still added, as
                    // the string "true" rather than a bool.
                    if (absoluteUri != null && absoluteUri.IndexOf("?FormID=") > -1)
                    {
                        string strFormId = absoluteUri.Substring(absoluteUri.IndexOf("?FormID=") + "?FormID=".Length);
                        if (Int64.TryParse(strFormId, out long formId))
                        {
                            contextParams.Add("ExternalFormID", formId);
                        }
                        contextParams.Add("IsExternalForm", "true");
                    }
                }

                contextParams.Add("UserHostAddress", HttpContext.Current.Request.UserHostAddress);

                // The request indexer looks the name up across query string, form, cookies and
                // server variables.
                contextParams.Add("Selected", HttpContext.Current.Request["Selected"].GetValue(""));
                contextParams.Add("ExtraParams", HttpContext.Current.Request["ExtraParams"].GetValue(""));

                contextParams.Add("AppPath", HttpContext.Current.Request.ApplicationPath);
                contextParams.Add("PhysicalAppPath", HttpContext.Current.Request.PhysicalApplicationPath);
                contextParams.Add("Browser", HttpContext.Current.Request.Browser.Browser);
                contextParams.Add("URL", HttpContext.Current.Request.Url.OriginalString);

                // Stored under the key "ABWebIdentity" through nameof.
                contextParams.Add(nameof(ABWebIdentity), ABWebIdentity.FromHttpRequest(HttpContext.Current.Request));
            }

            return contextParams;
        }
    }
}
