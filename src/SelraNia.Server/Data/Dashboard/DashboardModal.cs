/*
 * Lazily builds one shared ServerDashboardModal on the first read of Modal, setting the API
 * assembly name and running the archive SQL only then, before returning it.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Archive;
using SelraNia.Server.Utilities;
using SelraNia.Shared.Web.Common.Entities.Users;

namespace SelraNia.Server.Data.Dashboard
{
	public class DashboardModal
	{
		private static ServerDashboardModal _modal;

		public static ServerDashboardModal Modal
		{
			get
			{
				if (_modal == null)
				{
					_modal = new ServerDashboardModal();

					SelraNia.Common.Config.APIManager.AssemblyName = "SelraNia.Server";

					ArchiveLogic.Modal.RunArchiveSql();
				}
				return _modal;
			}
		}
	}
}
