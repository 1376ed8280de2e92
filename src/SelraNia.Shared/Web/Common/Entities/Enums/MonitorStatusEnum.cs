namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum MonitorStatusEnum
	{
		// ABPrincipalMonitor.CurrentStatus: the code reads only values > 0 as statuses and SetMonitorStatus defaults to 2; which is which is not known.
		Offline = 1,
		Online = 2,
	}
}
