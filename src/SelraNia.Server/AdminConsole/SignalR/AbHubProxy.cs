/*
 * Lets server code outside a SignalR request reach AbHub as a .NET SignalR client. The static
 * constructor opens a HubConnection to the console's hub URL, built from the WebUrl server
 * setting. UpdateTransferQueueStatus forwards a status change through that connection so the hub
 * can store and broadcast it. When the IsNLBNotStickySession setting is true, no connection is
 * made and calls are skipped. Errors in the constructor and in UpdateTransferQueueStatus are
 * logged, not thrown.
 */
using System;
using SettingsModal = SelraNia.Server.Data.Dashboard.SettingsModal;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Entities.Enums;
using Microsoft.AspNet.SignalR.Client;
using System.Net;
using SelraNia.Common.Logging;

namespace SelraNia.Server.AdminConsole.SignalR
{
    /// <summary>
    /// Each member's ToString() is sent by InvokeMethod as the hub method name.
    /// </summary>
    public enum MethodEnum
    {
        UpdateTransferQueueStatus

    };
    public static class AbHubProxy
    {

        /// <summary>
        /// Runs once, on first use of the class, and blocks until the connection has started. The
        /// process's default network credentials authenticate it.
        /// </summary>
        static AbHubProxy()
        {
            try
            {
                if (!SettingsModal.Modal.GetServerSettings("IsNLBNotStickySession", false))
                {
                    string host = GetHost();
                    Connection = new HubConnection(host);
                    Connection.Credentials = CredentialCache.DefaultNetworkCredentials;
                    Proxy = Connection.CreateHubProxy("AbHub");

                    Proxy.On<TransferQueueTableItem>("UpdateTransferQueueStatus", transfer =>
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

        private static IHubProxy Proxy { get; set; }
        private static HubConnection Connection { get; set; }

        /// <summary>
        /// Get HubProxy URL
        /// </summary>
        /// <returns></returns>
        private static string GetHost()
        {
            string webUrl = SettingsModal.Modal.GetServerSettings("WebUrl", "");
            string myURL = "AdminConsole/signalr/hubs";
            string url = CombineUrl(webUrl, myURL);
            Log.ServerLog.Info("AbHubProxy.GetHost url: " + url);
            return url;
        }

        /// <summary>
        /// Combine default webURL with SignalR URL
        /// </summary>
        /// <param name="baseUrl"></param>
        /// <param name="relativeUrl"></param>
        /// <returns></returns>
        public static string CombineUrl(string baseUrl, string relativeUrl)
        {
            // TrimEnd and TrimStart remove every repeated slash, so exactly one slash joins the
            // parts. For example, "a/" and "/b" become "a" + "/" + "b" = "a/b", and then "a/b/"
            // after the check below.
            if (baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl.TrimEnd('/');
            }

            if (relativeUrl.StartsWith("/"))
            {
                relativeUrl = relativeUrl.TrimStart('/');
            }

            var val = baseUrl + "/" + relativeUrl;
            // A trailing slash is added only when the combined text contains no dot anywhere and
            // does not already end with a slash. Any dot, including one in a host name, suppresses
            // it.
            if (!val.Contains(".") && !val.EndsWith("/"))
                val += "/";
            return val;
        }
        public static void UpdateTransferQueueStatus(long transferID, TransferQueueStatusEnum status, string err = "")
        {
            try
            {
                // The setting is re-read on each call, using the same gate as the constructor.
                if (!SettingsModal.Modal.GetServerSettings("IsNLBNotStickySession", false))
                {
                    InvokeMethod(MethodEnum.UpdateTransferQueueStatus, transferID, status, err);
                }
            }
            catch (Exception ex)
            {
                Log.ServerLog.Error("Error in UpdateTransferQueueStatus", ex);
            }
        }

        /// <summary>
        /// Does nothing while Connection is null. A disconnected connection is restarted, blocking
        /// until it is up, and then the hub method named by the enum is called with the arguments
        /// in order.
        /// </summary>
        public static void InvokeMethod(MethodEnum methodEnum, params object[] myParams)
        {
            if (Connection != null)
            {
                if (Connection.State == ConnectionState.Disconnected)
                {
                    Connection.Start().Wait();
                }
                Proxy?.Invoke(methodEnum.ToString(), myParams);
            }
        }
    }
}
