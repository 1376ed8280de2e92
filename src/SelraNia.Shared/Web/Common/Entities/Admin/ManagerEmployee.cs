using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	// ImportLogic truncates ABManagerEmployeeImport and InsertBulk's the file's rows into it; no known SQL names its columns.
	[TableName("ABManagerEmployeeImport")]
	public class ManagerEmployee
	{
		/// <summary>
		/// NPoco maps each property to the column of the same name. Renaming one changes which
		/// column InsertBulk fills.
		/// </summary>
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
