/*
 * Gathers in one object what a dashboard page loads: solutions, views, statistics, items,
 * employees, groups, settings, locks and the selected ids, plus an Error text.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class MainDataOld
	{
		public List<Tables.ABTable> ABTables { get; set; }
		public List<DispatcherButton> Buttons { get; set; }
		/// <summary>
		/// DashboardType gives the module kind, while the *ID properties hold the current choice of
		/// delegate, group, principal, solution, statistic and view.
		/// </summary>
		public Enums.ModuleTypeEnum DashboardType { get; set; }
		public long DelegateID { get; set; }
		public DispatcherSettings DispatcherSettings { get; set; }
		public List<EmployeeItem> Employees { get; set; }
		/// <summary>
		/// Error carries a failure text beside the data; nothing here sets it.
		/// </summary>
		public string Error { get; set; }
		public long GroupID { get; set; }
		public GroupItem Groups { get; set; }
		public List<EmployeeItem> HierarchyEmployees { get; set; }
		public bool IsView { get; set; }
		public List<Item> Items { get; set; }
		public List<DispatcherItemsQueue> ItemsQueues { get; set; }
		/// <summary>
		/// Locked docs come in two forms, as DocLock objects here and as bare ids in LockedItems.
		/// </summary>
		public List<DocLock> LockedItemObjectList { get; set; }
		public List<long> LockedItems { get; set; }
		public Views.MainConfig MainConfig { get; set; }
		public int NotificationOptions { get; set; }
		public PrincipalItem Principal { get; set; }
		public long PrincipalID { get; set; }
		public Views.QueryItem Query { get; set; }
		public string Role { get; set; }
		public List<IDNameItem> Roles { get; set; }
		public SettingsItem Settings { get; set; }
		public long SolutionID { get; set; }
		public List<SolutionItem> Solutions { get; set; }
		public long StatisticID { get; set; }
		public List<Statistic> Statistics { get; set; }
		public long ViewID { get; set; }
		public List<Views.ViewItem> Views { get; set; }
	}
}
