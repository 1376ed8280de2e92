namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ModuleTypeEnum
	{
		ByManagers,
		Calendar,
		ClaimDashboard,
		Dashboard,
		Dispatch,
		Group,
		Hierarchy,
		Managers,
		ModuleCoordinational,
		MyTasks,
		None,
		Projects,
		Statistics,
		Tasks,
		VIEW,
		dashboard,
		reports,
	}
}
