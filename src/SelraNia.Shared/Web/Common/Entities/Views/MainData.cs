/*
 * One object that gathers items, locks, tables, views, dispatcher data, statistics, solutions,
 * principal data and MainConfig so they can be serialised together.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class MainData
	{
		// Serialized first and in this order: GetDataJSON splices light items between the first "Items": and ,"LockedItems":.
		public List<Item> Items { get; set; }
		public List<long> LockedItems { get; set; }
		public List<Tables.ABTable> ABTables { get; set; }
		public List<DispatcherButton> Buttons { get; set; }
		public List<Reports.CrossViewReport> CrossViewReports { get; set; }
		public DispatcherSettings DispatcherSettings { get; set; }
		public int DocumentsNotificationOptions { get; set; }
		public string Error { get; set; }
		public GroupItem Groups { get; set; }
		public bool HideDashboard { get; set; }
		public List<EmployeeItem> HierarchyEmployees { get; set; }
		public DashboardItem HomePage { get; set; }
		public bool IsView { get; set; }
		public List<DispatcherItemsQueue> ItemsQueues { get; set; }
		public List<DocLock> LockedItemObjectList { get; set; }
		public Views.MainConfig MainConfig { get; set; }
		public int NotificationOptions { get; set; }
		public PrincipalItem Principal { get; set; }
		public long PrincipalID { get; set; }
		public string Role { get; set; }
		public List<IDNameItem> Roles { get; set; }
		public Selected Selected { get; set; }
		public List<SolutionItem> Solutions { get; set; }
		public List<Statistic> Statistics { get; set; }
		public List<Views.ViewItem> Views { get; set; }

		/// <summary>
		/// Only Items, ABTables and Views start as empty lists. LockedItems and every other list
		/// stay null until set, and the serialised text shows them that way.
		/// </summary>
		public MainData()
		{
			Items = new List<Item>();
			ABTables = new List<Tables.ABTable>();
			Views = new List<Views.ViewItem>();
		}
	}
}
