using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	public class ManagerEmployee
	{
		public string EmployeeEmail { get; set; }
		public int EmployeeID { get; set; }
		public string EmployeeJobTitle { get; set; }
		public string EmployeeName { get; set; }
		public string ManagerEmail { get; set; }
		public int ManagerID { get; set; }
		public string ManagerJobTitle { get; set; }
		public string ManagerName { get; set; }
	}
}
