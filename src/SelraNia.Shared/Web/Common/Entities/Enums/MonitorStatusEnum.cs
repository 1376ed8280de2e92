namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum MonitorStatusEnum
	{
		Offline,
		Online,
	}
}
