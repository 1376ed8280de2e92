/*
 * Builds usage and delegate reports as spreadsheet streams in memory. The constructor maps each
 * supported report type to a private builder, and GetUsageReport picks the builder from the
 * requested type and runs it. Each builder fetches rows, either through FeatureCommands or a
 * stored procedure run with NPoco. It then defines grid columns and turns the rows into string
 * rows with a ConvertListForExcel overload, which puts a header row first. Finally it passes the
 * columns and rows to ExcelExport.CreateExcel. Each converter writes cell values by position, so
 * every column list must keep the same order as the values its converter writes.
 */
using SelraNia.Common.Logging;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Common.Entities.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using NPoco;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Server.Common.Resources;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Server.Logic;

namespace SelraNia.Server.AdminConsole
{
    public class UsageReportsLogic : BaseModal
	{
		/// <summary>
		/// Shared signature of the four report builders, so that the dispatch dictionary can hold
		/// any of them.
		/// </summary>
		private delegate System.IO.MemoryStream GetUsageReportFunc(PrincipalItem principal, UsageReportProperties reportProperties, ExportFormat format);

		/// <summary>
		/// Assigned only in the constructor and only read after that.
		/// </summary>
		private Dictionary<UsageReportTypeEnum, GetUsageReportFunc> reportTypeHandlers;

		public UsageReportsLogic()
		{
			// The field has no initializer, so this branch runs on every construction.
			if (null == reportTypeHandlers)
			{
				// Only these four report types have a builder; any other ReportType value makes
				// GetUsageReport return null.
				this.reportTypeHandlers = new Dictionary<UsageReportTypeEnum, GetUsageReportFunc>()
				{
					{ UsageReportTypeEnum.SystemOverall,GetUsageSystemOverallReport},
					{ UsageReportTypeEnum.SystemPerUser, GetUsageSystemPerUserReport},
					{ UsageReportTypeEnum.Features,GetFeatureUsageReport},
					{ UsageReportTypeEnum.ManagementDelegates,GetManagementDelegatesReport}
				};
			}
		}

		/// <summary>
		/// Returns the report stream from the builder mapped to reportProperties.ReportType, or
		/// null when no builder is mapped. The debug line dereferences principal and
		/// reportProperties before dispatch, so passing null for either throws before any report
		/// work starts.
		/// </summary>
		public System.IO.MemoryStream GetUsageReport(PrincipalItem principal, UsageReportProperties reportProperties, ExportFormat format)
		{
			// The custom "yyy" year specifier writes at least three digits, so a year such as 2024
			// still appears in full.
			Log.ServerLog.Debug($"Entering GetUsageReport, principalID: {principal.PrincipalID}, subDomain: { reportProperties.SubDomain}, department: { reportProperties.Department}, fromDate: { reportProperties.FromDate.ToString("dd/MM/yyy")}, toDate: { reportProperties.ToDate.ToString("dd/MM/yyy")}, format: { format.ToString()}, reportType: { reportProperties.ReportType.ToString()}");
			System.IO.MemoryStream result = null;
			// The lookup is checked first so that an unmapped type falls through to the null
			// result instead of throwing KeyNotFoundException.
			if (this.reportTypeHandlers.ContainsKey(reportProperties.ReportType))
			{
				result = this.reportTypeHandlers[reportProperties.ReportType](principal, reportProperties, format);
			}
			else
			{
				Log.ServerLog.Debug($"No handler method for reportType {reportProperties.ReportType.ToString()} returning null");
				result = null;
			}
			// The usage record is written for mapped and unmapped types alike, with the properties
			// serialized by ToJSONReadOnly(true). It runs only after the builder returns, so a
			// builder that throws leaves no usage record.
			FeatureLogic.Instance.LogFeatureUsage(FeatureCode.Usage, reportProperties.ReportType, reportProperties.ToJSONReadOnly(true));
			Log.ServerLog.Debug($"Exiting GetUsageReport");
			return result;
		}
     
		/// <summary>
		/// Feature usage rows come from FeatureCommands, filtered by the request's department,
		/// subdomain and date range.
		/// </summary>
		private System.IO.MemoryStream GetFeatureUsageReport(PrincipalItem principal, UsageReportProperties reportProperties, ExportFormat format)
		{
			Log.ServerLog.Debug($"Entering GetFeatureUsageReport");
			Log.ServerLog.Debug($"Getting feature usage items from DB");
			List<FeatureUsageItem> featureUsageItems = FeatureCommands.GetFeatureUsageItems(null, reportProperties.Department, reportProperties.SubDomain, reportProperties.FromDate, reportProperties.ToDate);
			Log.ServerLog.Debug($"Retrieved {featureUsageItems.Count} items");
			List<GridColumn> featureUsageColumns = GetFeatureUsageColumns();
			List<List<string>> lstOfLstOfString = this.ConvertListForExcel(featureUsageItems, featureUsageColumns);
			Log.ServerLog.Debug($"Creating Excel");
			ExcelExport excelExport = new ExcelExport(principal.PrincipalID);
			// The report title comes from Strings, and the remaining CreateExcel arguments are the
			// same in all four builders.
			return excelExport.CreateExcel(principal, featureUsageColumns, lstOfLstOfString, null, Strings.FeatureUsageReport, format, null, true, null, false, false, "");
		}

		/// <summary>
		/// Per-year and per-month totals, fetched with the date range, department and subdomain
		/// from the request.
		/// </summary>
		private System.IO.MemoryStream GetUsageSystemOverallReport(PrincipalItem principal, UsageReportProperties reportProperties, ExportFormat format)
		{
			Log.ServerLog.Debug($"Entering GetUsageSystemOverallReport");
			Database db = this.GetDB();
			NPoco.Sql sql = StoredProcedures.SelraNia.UsageSystemOverall(reportProperties.FromDate, reportProperties.ToDate, reportProperties.Department, reportProperties.SubDomain);
			Log.ServerLog.Debug($"Getting usage items from DB");
			// NPoco maps each result row of the stored procedure to a UsageSystemOverallItem.
			List<UsageSystemOverallItem> usageSystemOverallItems = db.Fetch<UsageSystemOverallItem>(sql);
			Log.ServerLog.Debug($"Retrieved {usageSystemOverallItems.Count} items");
			List<GridColumn> usageSystemOverallColumns = GetUsageSystemOverallColumns();
			List<List<string>> lstOfLstOfString = this.ConvertListForExcel(usageSystemOverallItems, usageSystemOverallColumns);
			Log.ServerLog.Debug($"Creating Excel");
			ExcelExport excelExport = new ExcelExport(principal.PrincipalID);
			return excelExport.CreateExcel(principal, usageSystemOverallColumns, lstOfLstOfString, null, Strings.SystemAnalysisReport, format, null, true, null, false, false, "");
		}

		/// <summary>
		/// Per-user totals for principals and their delegates, filtered with the same four request
		/// values as the overall report.
		/// </summary>
		private System.IO.MemoryStream GetUsageSystemPerUserReport(PrincipalItem principal, UsageReportProperties reportProperties, ExportFormat format)
		{
			Log.ServerLog.Debug($"Entering GetUsageSystemPerUserReport");
			Database db = this.GetDB();
			NPoco.Sql sql = StoredProcedures.SelraNia.UsageSystemPerUser(reportProperties.FromDate, reportProperties.ToDate, reportProperties.Department, reportProperties.SubDomain);
			Log.ServerLog.Debug($"Getting usage items from DB");
			List<UsageSystemPerUserItem> usageSystemPerUserItems = db.Fetch<UsageSystemPerUserItem>(sql);
			Log.ServerLog.Debug($"Retrieved {usageSystemPerUserItems.Count} items");
			List<GridColumn> usageSystemPerUserColumns = GetUsageSystemPerUserColumns();
			List<List<string>> lstOfLstOfString = this.ConvertListForExcel(usageSystemPerUserItems, usageSystemPerUserColumns);
			Log.ServerLog.Debug($"Creating Excel");
			ExcelExport excelExport = new ExcelExport(principal.PrincipalID);
			return excelExport.CreateExcel(principal, usageSystemPerUserColumns, lstOfLstOfString, null, Strings.UserAnalysisReport, format, null, true, null, false, false, "");
		}

		/// <summary>
		/// Only reportProperties.TemplateID reaches the stored procedure, so the date range,
		/// department and subdomain have no effect on this report.
		/// </summary>
		private System.IO.MemoryStream GetManagementDelegatesReport(PrincipalItem principal, UsageReportProperties reportProperties, ExportFormat format)
		{
			Log.ServerLog.Debug($"Entering GetManagementDelegatesReport");
			Database db = this.GetDB();
			NPoco.Sql sql = StoredProcedures.SelraNia.GetManagementDelegates(reportProperties.TemplateID);
			Log.ServerLog.Debug($"Getting usage items from DB");
			// Each fetched IDNameItem goes into a column chosen by its ID value; see the
			// IDNameItem converter.
			List<IDNameItem> managementDelegatesList = db.Fetch<IDNameItem>(sql);
			Log.ServerLog.Debug($"Retrieved {managementDelegatesList.Count} items");
			// Two 400-wide columns are built inline. Only their names are used for the header row,
			// because the converter places cells by ID, not by field.
			List<GridColumn> managementDelegatesColumns = new List<GridColumn>();
			managementDelegatesColumns.Add(new GridColumn() { id = "ID", field = "ID", name = Strings.ManagementMembers, width = 400 });
			managementDelegatesColumns.Add(new GridColumn() { id = "Name", field = "Name", name = Strings.DelegatesManagementMembers, width = 400 });
			List<List<string>> lstOfLstOfString = this.ConvertListForExcel(managementDelegatesList, managementDelegatesColumns);
			Log.ServerLog.Debug($"Creating Excel");
			ExcelExport excelExport = new ExcelExport(principal.PrincipalID);
			return excelExport.CreateExcel(principal, managementDelegatesColumns, lstOfLstOfString, null, Strings.ManagementDelegatesReport, format, null, true, null, false, false, "");
		}

		#region private columns Methods

		/// <summary>
		/// Nine columns, in the order the FeatureUsageItem converter writes its values.
		/// </summary>
		private List<GridColumn> GetFeatureUsageColumns()
		{
			return new List<GridColumn>()
			{
				new GridColumn { id = "SubDomains", field = "SubDomains", name = Strings.SubDomains },
				new GridColumn { id = "Department", field = "Department", name = Strings.Department },
				new GridColumn { id = "FeatureCodeDesc", field = "FeatureCodeDesc", name = Strings.Feature, width = 200 },
				new GridColumn { id = "PrincipalName", field = "PrincipalName", name = Strings.Username, width = 200 },
				new GridColumn { id = "ClientVersion", field = "ClientVersion", name = Strings.ClientVersion },
				new GridColumn { id = "ServerVersion", field = "ServerVersion", name = Strings.ServerVersion },
				new GridColumn { id = "UsageDate", field = "UsageDate", name = Strings.CreatedOn, width = 200 },
				new GridColumn { id = "Details", field = "Details", name = Strings.Details },
				new GridColumn { id = "Data", field = "Data", name = Strings.Data, width = 800 }
			};
		}

		/// <summary>
		/// The three count columns are flagged with ColumnDataValueType.Double, while Year and
		/// Month are not.
		/// </summary>
		private List<GridColumn> GetUsageSystemOverallColumns()
		{
			return new List<GridColumn>()
			{
				new GridColumn { id = "Year", field = "Year", name = Strings.Year },
				new GridColumn { id = "Month", field = "Month", name = Strings.Month },
				new GridColumn { id = "Meetings", field = "Meetings", name = Strings.MeetingsPublished, width = 200, DataType = ColumnDataValueType.Double},
				new GridColumn { id = "Tasks", field = "Tasks", name = Strings.TasksCreated, width = 200, DataType = ColumnDataValueType.Double},
				new GridColumn { id = "Activities", field = "Activities", name = Strings.ActivitiesCreated, width = 200, DataType = ColumnDataValueType.Double}
			};
		}
		/// <summary>
		/// Fourteen columns. Principal and delegate columns share field names such as "SubDomain"
		/// and differ only in id. The header comes from this order and the per-user converter
		/// writes values by position, so the two lists must change together.
		/// </summary>
		private List<GridColumn> GetUsageSystemPerUserColumns()
		{
			return new List<GridColumn>()
			{
				new GridColumn { id = "PrincipalSubDomain", field = "SubDomain", name = Strings.UserSubDomains },
				new GridColumn { id = "PrincipalDepartment", field = "Department", name = Strings.UserDepartment },
				new GridColumn { id = "PrincipalName", field = "UserName", name = Strings.Username, width = 200 },
				new GridColumn { id = "PrincipalRole", field = "Role", name = Strings.UserRole },
				new GridColumn { id = "PrincipalMail", field = "UserMail", name = Strings.UserEmail, width = 200 },
				new GridColumn { id = "DelegateSubDomain", field = "SubDomain", name = Strings.DelegateSubDomains},
				new GridColumn { id = "DelegateDepartment", field = "Department", name = Strings.DelegateDepartment},
				new GridColumn { id = "DelegateName", field = "UserName", name = Strings.DelegateName, width = 200},
				new GridColumn { id = "DelegateRole", field = "Role", name = Strings.DelegateRole},
				new GridColumn { id = "DocumentsPublished", field = "DocumentsPublished", name = Strings.MeetingsPublished, width = 200, DataType = ColumnDataValueType.Double},
				new GridColumn { id = "FromActionItems", field = "FromActionItems", name = Strings.TasksCreated, width = 200, DataType = ColumnDataValueType.Double},
				new GridColumn { id = "ToMeetings", field = "ToMeetings", name = Strings.MeetingsRecieved, width = 200, DataType = ColumnDataValueType.Double},
				new GridColumn { id = "ToActionItems", field = "ToActionItems", name = Strings.TasksRecieved, width = 200, DataType = ColumnDataValueType.Double},
				new GridColumn { id = "Activities", field = "Activities", name = Strings.Activities, width = 200, DataType = ColumnDataValueType.Double}
			};
		}
		#endregion

		#region private convert methods

		/// <summary>
		/// Builds a two-column sheet: the first column gets names whose ID is 1 and the second gets
		/// names whose ID is 2, so the two groups line up row by row. Items with any other ID are
		/// dropped. For example, three ID 1 items and five ID 2 items give six rows: the header,
		/// three rows holding both names, and two rows with an empty first cell.
		/// </summary>
		private List<List<string>> ConvertListForExcel(List<IDNameItem> featureUsageItems, List<GridColumn> columns)
		{
			Log.ServerLog.Debug($"Entering ConvertListForExcel");
			Log.ServerLog.Debug($"Converting feature usage items for excel");
			List<IDNameItem> employeesItems = featureUsageItems.Where(m => m.ID == 1).ToList();
			List<IDNameItem> managersItems = featureUsageItems.Where(m => m.ID == 2).ToList();
			// Starts at 1 so that index 0 is reserved for the header row.
			int itemsCount = 1;
			if (employeesItems.Count > managersItems.Count)
			{
				itemsCount += employeesItems.Count;
			}
			else
			{
				itemsCount += managersItems.Count;
			}
			// Every slot gets filled. The first loop covers the ID 1 rows and the second loop
			// fills or creates the rest up to the larger count, so no row is left null.
			List<string>[] lstOfLstOfString = new List<string>[itemsCount];
			lstOfLstOfString[0] = this.GetHeaderItemRow(columns);
			for (int i = 0; i < employeesItems.Count; i++)
			{
				List<string> item = new List<string>();
				item.Add(employeesItems[i].Name);
				item.Add("");
				lstOfLstOfString[i + 1] = item;
			}
			for (int i = 0; i < managersItems.Count; i++)
			{
				// True once i has passed the last ID 1 row, so a new row is needed with an empty
				// first cell.
				if ((employeesItems.Count - 1) < i)
				{
					List<string> item = new List<string>();
					item.Add("");
					item.Add(managersItems[i].Name);
					lstOfLstOfString[i + 1] = item;
				}
				else
				{
					// A row made by the first loop already holds two cells, so index 1 exists and
					// is overwritten with the ID 2 name.
					lstOfLstOfString[i + 1][1] = managersItems[i].Name;
				}
			}
			Log.ServerLog.Debug($"Exiting ConvertListForExcel");
			return lstOfLstOfString.ToList();
		}

		/// <summary>
		/// String fields are copied as they are, so a null value stays null in the cell. UsageDate
		/// is written as day/month/year with a 24-hour time, for example "05/03/2024 14:07".
		/// </summary>
		private List<List<string>> ConvertListForExcel(List<FeatureUsageItem> featureUsageItems, List<GridColumn> columns)
		{
			Log.ServerLog.Debug($"Entering ConvertListForExcel");
			List<List<string>> lstOfLstOfString = new List<List<string>>();
			lstOfLstOfString.Add(this.GetHeaderItemRow(columns));
			Log.ServerLog.Debug($"Converting feature usage items for excel");
			foreach (FeatureUsageItem featureUsageItem in featureUsageItems)
			{
				lstOfLstOfString.Add(new List<string>()
				{
					featureUsageItem.SubDomains,
					featureUsageItem.Department,
					featureUsageItem.FeatureCodeDesc,
					featureUsageItem.PrincipalName,
					featureUsageItem.ClientVersion,
					featureUsageItem.ServerVersion,
					featureUsageItem.UsageDate.ToString("dd/MM/yyyy HH:mm"),
					featureUsageItem.Details,
					featureUsageItem.Data
				});
			}
			Log.ServerLog.Debug($"Exiting ConvertListForExcel");
			return lstOfLstOfString;
		}

		/// <summary>
		/// One row per item, in the column order Year, Month, Meetings, Tasks, Activities.
		/// </summary>
		private List<List<string>> ConvertListForExcel(List<UsageSystemOverallItem> reportItemsList, List<GridColumn> columns)
		{
			Log.ServerLog.Debug($"Entering ConvertListForExcel");
			List<List<string>> lstOfLstOfString = new List<List<string>>();
			lstOfLstOfString.Add(this.GetHeaderItemRow(columns));
			Log.ServerLog.Debug($"Converting usage system overall items for excel");
			foreach (UsageSystemOverallItem item in reportItemsList)
			{
				lstOfLstOfString.Add(new List<string>()
				{
					item.Year.ToString(),
					item.Month.ToString(),
					item.Meetings.ToString(),
					item.Tasks.ToString(),
					item.Activities.ToString()
				});
			}
			Log.ServerLog.Debug($"Exiting ConvertListForExcel");
			return lstOfLstOfString;
		}

		/// <summary>
		/// Null principal text is written as an empty cell. The four delegate cells are blanked
		/// when their own value is empty or when DelegateName equals PrincipalName. For example, a
		/// principal "A" with delegate "A" gets four empty delegate cells while keeping its counts.
		/// The values fill columns by position, so Meetings lands under the DocumentsPublished
		/// column and PrincipalEmail under the UserMail field.
		/// </summary>
		private List<List<string>> ConvertListForExcel(List<UsageSystemPerUserItem> reportItemsList, List<GridColumn> columns)
		{
			Log.ServerLog.Debug($"Entering ConvertListForExcel");
			List<List<string>> lstOfLstOfString = new List<List<string>>();
			lstOfLstOfString.Add(this.GetHeaderItemRow(columns));
			Log.ServerLog.Debug($"Converting usage system per user items for excel");
			foreach (UsageSystemPerUserItem item in reportItemsList)
			{
				lstOfLstOfString.Add(new List<string>()
				{
					item.PrincipalSubDomain??"",
					item.PrincipalDepartment??"",
					item.PrincipalName??"",
					item.PrincipalRole??"",
					item.PrincipalEmail??"",
					string.IsNullOrEmpty(item.DelegateSubDomain) || item.DelegateName==item.PrincipalName?"":item.DelegateSubDomain,
					string.IsNullOrEmpty(item.DelegateDepartment) || item.DelegateName==item.PrincipalName?"":item.DelegateDepartment,
					string.IsNullOrEmpty(item.DelegateName) || item.DelegateName==item.PrincipalName?"":item.DelegateName,
					string.IsNullOrEmpty(item.DelegateRole) || item.DelegateName==item.PrincipalName?"":item.DelegateRole,
					item.Meetings.ToString(),
					item.CreatedTasks.ToString(),
					item.RecievedMeetings.ToString(),
					item.RecievedTasks.ToString(),
					item.Activities.ToString()
				});
			}
			Log.ServerLog.Debug($"Exiting ConvertListForExcel");
			return lstOfLstOfString;
		}

		/// <summary>
		/// Header cells are the column display names in list order. Each converter puts this row at
		/// index 0, and the same column list is also passed to CreateExcel.
		/// </summary>
		private List<string> GetHeaderItemRow(List<GridColumn> columns)
		{
			List<string> rtn = new List<string>();
			foreach (GridColumn column in columns)
			{
				rtn.Add(column.name);
			}
			return rtn;
		}
		#endregion
	}
}
