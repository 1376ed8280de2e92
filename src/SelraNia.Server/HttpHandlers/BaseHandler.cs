/*
 * Base for session-aware HTTP handlers. ProcessRequest reads the account ID from the request and,
 * in server context, finds or creates the per-session SessionInfo. It then puts that session's
 * CommonInfo on the current thread and calls the subclass's HandleRequest. Exceptions other than
 * LogicException are logged and swallowed here, so a throw from a subclass usually ends with an
 * empty response.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using SelraNia.Common;
using SelraNia.Common.Config;
using APIManager = SelraNia.Common.Config.APIManager;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Logic;

namespace SelraNia.Server.HttpHandlers
{
    public abstract class BaseHandler : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// Returned by IsReusable; the parameterless constructor sets it to true.
        /// </summary>
        protected readonly bool isReusable;

        /// <summary>
        /// Written by ProcessRequest from the accountID or userID parameter on each request, and
        /// read by subclasses.
        /// </summary>
        protected long accountID;

        public bool IsReusable
        {
            [DebuggerNonUserCode]
            get
            {
                return isReusable;
            }
        }

        public bool IsServerContext
        {
            [DebuggerNonUserCode]
            get
            {
                return GlobalSettings.IsServerContext;
            }
        }

        static BaseHandler()
        {
            APIManager.AssemblyName = "SelraNia.Server";
        }

        public BaseHandler(bool isReusable)
        {
            this.isReusable = isReusable;
        }

        public BaseHandler()
            : this(true)
        {
        }

        public virtual void ProcessRequest(HttpContext context)
        {
            // accountID is tried first and then userID. If neither parses, the request ends with
            // no response and HandleRequest is not called.
            if (!long.TryParse(context.Request["accountID"], out accountID) && !long.TryParse(context.Request["userID"], out accountID))
            {
                return;
            }

            try
            {
                SessionInfo sessionInfo = null;
                CommonSessionInfo commonSessionInfo;
                if (IsServerContext)
                {
                    sessionInfo = context.Session["SessionInfo"] as SessionInfo;
                    if (sessionInfo == null)
                    {
                        // The first request of a session creates SessionInfo from this account ID.
                        // Later requests reuse the stored one whatever accountID they carry.
                        sessionInfo = new SessionInfo(context.Request, accountID, SessionInfo.Options.WebAccess);
                        context.Session["SessionInfo"] = sessionInfo;
                    }
                    else
                    {
                        string text = context.Request.ServerVariables["AUTH_USER"];
                        // A reused session must match the current authenticated user name; on a
                        // mismatch the request is logged and dropped.
                        if (!sessionInfo.AuthUser.Equals(text))
                        {
                            Log.GetLog().Error(string.Format("Attempt to steal user session by {0}.", text));
                            return;
                        }
                    }
                }

                // Outside server context the session stays null and is passed to HandleRequest as
                // null.
                commonSessionInfo = (IsServerContext ? sessionInfo.CommonInfo : null);
                if (commonSessionInfo != null)
                {
                    CommonSessionInfo.SetThreadSession(sessionInfo.CommonInfo);
                    Thread.CurrentThread.CurrentUICulture = sessionInfo.Culture;
                }

                if (!HandleRequest(context, commonSessionInfo))
                {
                    Log.GetLog().Warn("HandleRequest reported failure on " + context.Request.RawUrl);
                }
            }
            catch (LogicException)
            {
                // LogicException goes back to the ASP.NET pipeline; every other exception ends in
                // the catch blocks below.
                throw;
            }
            catch (TypeInitializationException ex2)
            {
                Log.GetLog().Fatal(ex2.Message, ex2.InnerException);
            }
            catch (Exception ex3)
            {
                Log.GetLog().Error(context.Request.RawUrl, ex3);
            }
        }

        protected abstract bool HandleRequest(HttpContext context, CommonSessionInfo session);
    }
}
