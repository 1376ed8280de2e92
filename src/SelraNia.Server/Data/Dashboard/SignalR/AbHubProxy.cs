/*
 * Keeps one server-side SignalR client connection to the application's own dashboard hub, so
 * server code can call hub methods such as UpdateItem. The static constructor connects once, and
 * UpdateItem defers each call on a timer before it is passed to InvokeMethod. InvokeMethod
 * reconnects if needed and invokes the hub method named by the enum. All of this is skipped when
 * the IsNLBNotStickySession setting is true. CustomUserIdProvider maps every SignalR request to
 * the same user id.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Net;
using System.Threading;
using System.Timers;
using System.Web;

namespace SelraNia.Server.Data.Dashboard.SignalR
{
    #region AbHubProxy

    public static class AbHubProxy
    {
        // Save the proxy globally since its the same throughout the life cycle of the application
        private static IHubProxy Proxy { get; set; }

        /// <summary>
        /// Save the Connection globally 
        /// </summary>
        private static HubConnection Connection { get; set; }

        // Called before the first access to a static memeber
        static AbHubProxy()
        {
            // Any connection failure is only logged. Connection and Proxy then stay null, and
            // InvokeMethod does nothing.
            try
            {
                bool isNLBNotStickySession = SettingsModal.Modal.GetServerSettings("IsNLBNotStickySession", false);
                if (!isNLBNotStickySession) {
                    // Connect to the server hub as admin
                    string hostUrl = GetHost();
                    Connection = new HubConnection(hostUrl);
                    Connection.Credentials = CredentialCache.DefaultNetworkCredentials;
                    Proxy = Connection.CreateHubProxy("AbDashboardHub");
                    // The client registers an empty UpdateItem handler, so it only sends calls and
                    // ignores the broadcasts it receives.
                    Proxy.On<long>("UpdateItem", transfer =>
                    {
                    });
                    Connection.Start().Wait();
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in AbHubProxy ctor", ex);
            }
        }

        private static string GetHost()
        {
            string baseUrl = SettingsModal.Modal.GetServerSettings("WebUrl", "");
            string relativeUrl = "dashboard/signalr/hubs";
            string hostUrl = CombineUrl(baseUrl, relativeUrl);
            Log.ServerLog.Info("AbHubProxy.GetHost url: " + hostUrl);
            return hostUrl;
        }

        public static string CombineUrl(string baseUrl, string relativeUrl)
        {
            if (baseUrl.EndsWith("/")) { baseUrl = baseUrl.TrimEnd(new char[] { '/' }); }
            if (relativeUrl.StartsWith("/")) { relativeUrl = relativeUrl.TrimStart(new char[] { '/' }); }
            string url = baseUrl + "/" + relativeUrl;
            if (!url.Contains(".") && !url.EndsWith("/")) { url = url + "/"; }
            return url;
        }

        public static void UpdateItem(long docID, string err = "")
        {
            try
            {
                bool isNLBNotStickySession = SettingsModal.Modal.GetServerSettings("IsNLBNotStickySession", false);
                if (!isNLBNotStickySession)
                {
                    HttpContext context = HttpContext.Current;

                    // The principal is resolved now, on the request thread, because the timer
                    // callback runs on a pool thread where the request context is not available.
                    var principal = SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo.GetPrincipal(false, false);
                    long principalID = principal.PrincipalID;

                    int DelayTimeSignalR = SettingsModal.Modal.GetServerSettings("DelayTimeSignalR", 30);

                    System.Timers.Timer aTimer = new System.Timers.Timer();
                    // The delay is in seconds from settings, default 30, so each update reaches
                    // the hub that long after the call.
                    aTimer.Interval = DelayTimeSignalR * 1000;

                    // The handler stops and closes its own timer, so despite AutoReset each call
                    // fires once.
                    ElapsedEventHandler ev = (s, e) =>
                    {
                        aTimer.Stop();
                        InvokeMethod(MethodEnum.UpdateItem, docID, principalID, err);
                        aTimer.Close();
                    };
                    aTimer.Elapsed += ev;
                    aTimer.AutoReset = true;
                    aTimer.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in UpdateTransferQueueStatus", ex);
            }
        }

        public static void InvokeMethod(MethodEnum methodEnum, params object[] myParams)
        {
            if (Connection != null)
            {
                // Restarts a dropped connection synchronously before invoking.
                if (Connection.State == ConnectionState.Disconnected)
                {
                    Connection.Start().Wait();
                }

                if (Proxy != null)
                {
                    Proxy.Invoke(methodEnum.ToString(), myParams);
                }
            }
        }
    }
    #endregion

    public class CustomUserIdProvider : Microsoft.AspNet.SignalR.IUserIdProvider
    {
        /// <summary>
        /// Every connection gets user id "1", the id of a built-in PrimaryAdmin principal.
        /// </summary>
        public string GetUserId(Microsoft.AspNet.SignalR.IRequest request)
        {
            PrincipalItem admin = new PrincipalItem() { PrincipalID = 1, Role = UserRoleEnum.PrimaryAdmin.ToString() };
            return admin.PrincipalID.ToString();
        }
    }
}
