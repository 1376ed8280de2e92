using Microsoft.AspNet.SignalR;
using SelraNia.Server.Data.Dashboard.SignalR;

namespace SelraNia.Server
{
	// The web application's starts: the dashboard hub. The scheduled jobs, the queue worker, the transfer queue and the
	// archive moves run in the jobs host (src/SelraNia.Jobs, started by run.sh beside the web applications): they act
	// as the administrator, a process-wide flag. Here ReportSchedulerLogic, ItemSchedulerLogic and QueueLogic only
	// store jobs and queue rows.
	public partial class Global
	{
		partial void StartJobs()
		{
			// The dashboard hub (its clients at dashboard/signalr, AbHubProxy); its users are seen as the administrator.
			Start("AbDashboardHub", () =>
			{
				GlobalHost.DependencyResolver.Register(typeof(IUserIdProvider), () => new CustomUserIdProvider());
				GlobalHost.ConnectionManager.GetHubContext<AbDashboardHub>();
			});
		}
	}
}
