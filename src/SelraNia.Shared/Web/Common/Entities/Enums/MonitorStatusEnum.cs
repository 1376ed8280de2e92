namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum MonitorStatusEnum
	{
		// ABPrincipalMonitor.CurrentStatus: the first commit reads only values > 0 as statuses and SetMonitorStatus defaults to 2; which is which it does not say.
		Offline = 1,
		Online = 2,
	}
}
