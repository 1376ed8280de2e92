/*
 * Starts a delegate on a thread-pool task carrying over the caller's ambient context. That context
 * is the common session, Windows identity, HTTP context parameters, culture, UI culture and thread
 * principal. All of it is captured on the calling thread before the task starts and restored on
 * the worker thread before the delegate runs.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

using SelraNia.Common.Logging;
using SelraNia.Common.Types;

namespace SelraNia.Server.Utilities
{
    public static class AsyncHelper
    {
        public delegate void InnerMethod();

        /// <summary>
        /// Runs innerMethod in a separate thread and copies all session, thread principal and culture info. 
        /// Also, it impersonates user so inner method should not impersonate separately.
        /// </summary>
        public static Task RunAsync(InnerMethod innerMethod)
        {
            Log.GetLog().Debug("Entering RunAsync");
            // These values belong to the calling thread, so they must be read here; inside the
            // lambda they would come from the pool thread.
            CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
            WindowsIdentity impersonatedUser = WindowsIdentity.GetCurrent();
            Dictionary<string, object> contextParams = HttpContextUtils.GetContextParamsFromThread();
            CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
            IPrincipal currentPrincipal = Thread.CurrentPrincipal;
            CultureInfo currentUICulture = Thread.CurrentThread.CurrentUICulture;
            

            Task res = Task.Factory.StartNew(() =>
                        {
                            CommonSessionInfo.SetThreadSession(session);
                            Thread.CurrentThread.CurrentCulture = currentCulture;
                            Thread.CurrentThread.CurrentUICulture = currentUICulture;
                            Thread.CurrentPrincipal = currentPrincipal;
                            // The impersonation context is disposed when the delegate returns or
                            // throws, reverting the pool thread to its own identity.
                            using (impersonatedUser.Impersonate())
                            {
                                Log.GetLog().Debug("Invoking Inner method from Thread: " + Thread.CurrentThread.ManagedThreadId);
                                HttpContextUtils.SetHttpContextDataToCurrentThread(contextParams);
                                // A null delegate makes the task finish without doing anything.
                                // Exceptions from the delegate surface on the returned Task.
                                innerMethod?.Invoke();
                            }
                        });
            Log.GetLog().Debug("Exiting RunAsync");
            // Returns without waiting, so callers must observe the Task to see failures.
            return res;
        }
    }
}
