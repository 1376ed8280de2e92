namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ModuleTypeEnum
	{
		// Selected.ModuleKey and screen.Type as the code compares them: ModuleKey = 0 where another copy has (int)Dashboard, screen.Type == 2 for statistics.
		Dashboard = 0,
		Statistics = 2,
		// One module with Dashboard: GetOldAllData defaults to Dashboard, SaveCookie to dashboard.
		dashboard = Dashboard,
		// No stored code is known for the names below; they are numbered after the known codes.
		ByManagers = 3,
		Calendar,
		ClaimDashboard,
		Dispatch,
		Group,
		Hierarchy,
		Managers,
		ModuleCoordinational,
		MyTasks,
		None,
		Projects,
		Tasks,
		VIEW,
		reports,
	}
}
