using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard.Handlers;
using SelraNia.Server.Jobs;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The jobs that read a code the server compares, casts or ORs: field types as ABFields.DataType holds them (1 yes/no,
	// 3 float), the export formats' spellings, a group manager's role (1).
	[Collection("Application")]
	public class CodesJobsTests
	{
		// NPOI's type initializers read the configuration, which fails under the System.Web context a test makes: they run first
		static CodesJobsTests()
		{
			new NPOI.XSSF.UserModel.XSSFWorkbook();
		}

		// Close (TaskLogic's required response fields): a filled yes/no field (1) and float field (3) are not missing.
		[Fact]
		public void Close_TakesFilledRequiredYesNoAndFloatFields()
		{
			DataTable values = FakeDb.Rows("DocID,FieldID,PrincipalID,StringValue,IntValue,FloatValue,DateValue",
				new object[] { 9, 11, 5, null, 1, null, null }, new object[] { 9, 12, 5, null, null, 2.5, null });

			Assert.True(StandAloneLogic.ValidateCustomFieldValue((FieldDataTypeEnum)1, new DocCustomField(values.Rows[0])));
			Assert.True(StandAloneLogic.ValidateCustomFieldValue((FieldDataTypeEnum)3, new DocCustomField(values.Rows[1])));
		}

		// EditField: a yes/no field (ABFields.DataType 1) is updated with "1" (FieldUpdate's update of its data type).
		[Fact]
		public void EditField_UpdatesAYesNoField()
		{
			bool filled = FieldUpdate.UpdateCustomFieldDic.Count > 0;
			FieldUpdate update = (FieldUpdate)FormatterServices.GetUninitializedObject(typeof(FieldUpdate));
			typeof(FieldUpdate).GetMethod("FilUpdateCustomFieldDic", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(update, null);
			Item item = new Item { DocID = 9, FieldsValues = new List<FieldValue>() };
			try
			{
				FieldUpdate.UpdateCustomFieldDic[(FieldDataTypeEnum)1](ref item, 5, 11, "1");
			}
			finally
			{
				if (!filled)
					FieldUpdate.UpdateCustomFieldDic.Clear();
			}

			Assert.Equal("1", Assert.Single(item.FieldsValues).Value);
		}

		// Export (the old logic, ExcelExport with Data) gives a workbook.
		[Fact]
		public void Export_GivesAWorkbook()
		{
			DashboardCall call = new DashboardCall();
			string columns = "[{\"field\":\"Subject\",\"name\":\"Subject\",\"DataType\":4},{\"field\":\"Owner\",\"name\":\"Owner\",\"DataType\":4}]";

			string answer = call.Run(DashboardCall.Handler("Export"), "Key=Export&IsOldLogic=true&DelegateID=5&Title=Items&data=[[\"Budget\",\"ann\"]]&Columns=" + columns, "WebUrl", "http://server/AB", "WebUrlCustom", "");

			var files = (Dictionary<Guid, MemoryStream>)typeof(ExportHandler).GetField("ExcelFiles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			Guid guid = new Guid(answer.Split('"')[3]);
			MemoryStream workbook = files[guid];
			files.Remove(guid);
			Assert.True(workbook.Length > 0);
		}

		// A scheduled Excel report keeps its format through the job store and gives a workbook (ExcelExportAspose, the cross-view
		// report's writer).
		[Fact]
		public void ScheduledReport_ExcelGivesAWorkbook()
		{
			ScheduledReportJob excel = new ScheduledReportJob();
			excel.Load(Stored(ExportFormat.Excel));
			List<GridColumn> columns = new List<GridColumn> { new GridColumn { field = "Subject", name = "Subject" }, new GridColumn { field = "Owner", name = "Owner" } };
			MemoryStream workbook = null;

			new DashboardCall().Run(context => workbook = new ExcelExportAspose(5).CreateExcel(new PrincipalItem { PrincipalID = 5, Lang = "en" }, columns,
				new List<List<string>> { new List<string> { "Budget", "ann" } }, null, "Report", excel.Format), "", "WebUrl", "http://server/AB", "WebUrlCustom", "");

			Assert.True(workbook.Length > 0);
		}

		// An exported float column (GridColumn.DataType 3) keeps a value of more than seven significant digits.
		[Fact]
		public void Export_KeepsAFloatOfNineDigits()
		{
			List<GridColumn> columns = new List<GridColumn> { new GridColumn { field = "Amount", id = "Amount", name = "Amount", DataType = 3 } };
			MemoryStream workbook = null;

			new DashboardCall().Run(context => workbook = new ExcelExportAspose(5).CreateExcel(new PrincipalItem { PrincipalID = 5, Lang = "en" }, columns,
				new List<List<string>> { new List<string> { "Amount" }, new List<string> { "123456789" } }, null, "Report", ExportFormat.Xlsx, showHeaderAndFooter: false), "", "WebUrl", "http://server/AB", "WebUrlCustom", "");

			workbook.Position = 0;
			Assert.Equal(123456789d, new Aspose.Cells.Workbook(workbook).Worksheets[0].Cells[1, 0].Value);
		}

		// An export whose DocID column stands third links an appears-in cell ("docID=title") and gives a workbook.
		[Fact]
		public void Export_WithTheDocIDColumnThird_GivesAWorkbookWithAnAppearsInCell()
		{
			List<GridColumn> columns = new List<GridColumn> { new GridColumn { field = "Subject", id = "Subject", name = "Subject" },
				new GridColumn { field = "Owner", id = "Owner", name = "Owner" }, new GridColumn { field = "DocID", id = "DocID", name = "DocID" },
				new GridColumn { field = "AppearsIn", id = "AppearsIn", name = "AppearsIn" } };
			MemoryStream workbook = null;

			new DashboardCall().Run(context => workbook = new ExcelExportAspose(5).CreateExcel(new PrincipalItem { PrincipalID = 5, Lang = "en" }, columns,
				new List<List<string>> { new List<string> { "Subject", "Owner", "DocID", "AppearsIn" }, new List<string> { "Budget", "ann", "100", "90=Plan" } },
				null, "Report", ExportFormat.Xlsx), "", "WebUrl", "http://server/AB", "WebUrlCustom", "");

			Assert.True(workbook.Length > 0);
		}

		// A second exporter (the old logic's ExcelExport) links an appears-in cell for its own delegate, not the first one's.
		[Fact]
		public void Export_BySecondExporter_LinksItsOwnDelegate()
		{
			List<GridColumn> columns = new List<GridColumn> { new GridColumn { field = "AppearsIn", id = "AppearsIn", name = "AppearsIn" } };
			MemoryStream workbook = null;

			new DashboardCall().Run(context =>
			{
				new ExcelExport(5);
				workbook = new ExcelExport(7).CreateExcel(new PrincipalItem { PrincipalID = 7, Lang = "en" }, columns,
					new List<List<string>> { new List<string> { "AppearsIn" }, new List<string> { "90=Plan" } }, null, "Report", showHeaderAndFooter: false);
			}, "", "WebUrl", "http://server/AB", "WebUrlCustom", "");

			workbook.Position = 0;
			Assert.EndsWith("&UserID=7", new NPOI.XSSF.UserModel.XSSFWorkbook(workbook).GetSheetAt(0).GetRow(1).GetCell(0).Hyperlink.Address);
		}

		// An exported subject (the old logic's ExcelExport) links to its item by the DocID column's value.
		[Fact]
		public void Export_LinksASubjectToItsDocID()
		{
			List<GridColumn> columns = new List<GridColumn> { new GridColumn { field = "DocID", id = "DocID", name = "DocID" },
				new GridColumn { field = "Subject", id = "Subject", name = "Subject" } };
			MemoryStream workbook = null;

			new DashboardCall().Run(context => workbook = new ExcelExport(5).CreateExcel(new PrincipalItem { PrincipalID = 5, Lang = "en" }, columns,
				new List<List<string>> { new List<string> { "DocID", "Subject" }, new List<string> { "100", "Budget" } }, null, "Report", showHeaderAndFooter: false),
				"", "WebUrl", "http://server/AB", "WebUrlCustom", "");

			workbook.Position = 0;
			Assert.Contains("\"DocID\":100}", System.Uri.UnescapeDataString(new NPOI.XSSF.UserModel.XSSFWorkbook(workbook).GetSheetAt(0).GetRow(1).GetCell(1).Hyperlink.Address));
		}

		private static System.Collections.IDictionary Stored(ExportFormat format)
		{
			return new ScheduledReportJob(5, 5, 55) { Format = format, UserIdsToSend = new List<long>(), EmailsToSend = new List<string>(), ReportDelegatesIDs = new List<long>(), UserNamesToSend = new List<string>(), ReportDelegatesNames = new List<string>(), SendReportToTaskRecipientsType = "TO" }.GetData();
		}

		// AddOrRemoveTeamMember by the group's manager (GM.AccessRight 1) adds the member with the default plain role (4).
		[Fact]
		public void AddOrRemoveTeamMember_ByTheGroupsManager_AddsTheMember()
		{
			DashboardCall call = new DashboardCall();
			call.Db.Answer(FakeDb.Rows("AccessRight", new object[] { 1 }));
			call.Db.Answer(FakeDb.Rows("PrincipalID", new object[] { 8 }));

			call.Run(DashboardCall.Handler("AddOrRemoveTeamMember"), "Key=AddOrRemoveTeamMember&DelegateID=5&GroupID=40&MemberID=8&Action=Add");

			Assert.Contains("INSERT INTO [ABGroupMembers] ([AccessRight],[GroupID],[MemberID]) VALUES (4,40,8)", call.Db.Commands);
		}
	}
}
