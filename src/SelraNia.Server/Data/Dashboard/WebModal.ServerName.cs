/*
 * Lazily created shared instances of the dashboard modals. The first read of Modal also names the
 * API assembly, loads the publish plugins and registers this machine as a server. The other three
 * properties only create their modal on first use. Each instance is kept in a static field and
 * returned on every later read.
 */
using System;
using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Server.Logic;
using SelraNia.Shared.Resources;
using System.Web;

namespace SelraNia.Server.Data.Dashboard
{
    public class WebModal
    {
        private static ServerWebModal _modal = null;
        private static DispatcherModal _dispatcherModal = null;
        private static ReportsModal _reportsModal = null;
        private static ScheduledItemsModal _scheduledItemsModal = null;

        public static ServerWebModal Modal
        {
            get
            {
                if (_modal == null)
                {
                    // _modal is set before the setup steps run. If one of them throws, later reads
                    // find the field set and return the instance without repeating that setup.
                    _modal = new ServerWebModal();
                    SelraNia.Common.Config.APIManager.AssemblyName = "SelraNia.Server";
                    SelraNia.Server.Data.Dashboard.BusinessLogic.PublishItem.LoadPlugins();
                    RegisterServerName();
                }
                return _modal;
            }
        }

        /// <summary>
        /// Failures are only logged and never rethrown, so reading Modal still succeeds when
        /// registration fails. An empty machine name skips registration and logs an error.
        /// </summary>
        private static void RegisterServerName()
        {
            string machineName = Environment.MachineName;
            try
            {
                if (!String.IsNullOrEmpty(machineName))
                {
                    StandAloneCommands.RegisterServer(machineName);
                }
                else
                {
                    Log.GetLog().Error("Failed register server due to Environment.MachineName not exist");
                }
            }
            catch (Exception ex)
            {
                Log.GetLog().Error("Failed register server " + machineName, ex);
            }
        }

        public static DispatcherModal DispatcherModal
        {
            get
            {
                if (_dispatcherModal == null)
                {
                    _dispatcherModal = new DispatcherModal();
                }
                return _dispatcherModal;
            }
        }

        public static ReportsModal ReportsModal
        {
            get
            {
                if (_reportsModal == null)
                {
                    _reportsModal = new ReportsModal();
                }
                return _reportsModal;
            }
        }

        public static ScheduledItemsModal ScheduledItemsModal
        {
            get
            {
                if (_scheduledItemsModal == null)
                {
                    _scheduledItemsModal = new ScheduledItemsModal();
                }
                return _scheduledItemsModal;
            }
        }

    }
}
