using System.Collections.Generic;
using System.Linq;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Reports;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using Xunit;
using static SelraNia.Server.Common.StaticFields.StaticFields;

namespace SelraNia.Server.Tests
{
	// A view's report (ReportsModal's export: PDFReportLogic, ExcelReportLogic) lays out the view's columns.
	[Collection("Application")]
	public class ReportTests
	{
		// A lookup field's child column that stands before its parent's column moves to just after it (UpdateData's FixParentFieldOrder).
		[Fact]
		public void UpdateData_PutsAChildColumnJustAfterItsParent()
		{
			TemplatesFields templates = new TemplatesFields();
			templates.FieldsDic[11] = new Field { FieldID = 11 };
			templates.FieldsDic[12] = new Field { FieldID = 12, ParentID = 11 };
			List<ColumnItem> columns = new List<ColumnItem> { new ColumnItem(12, "City"), new ColumnItem(11, "Country"), new ColumnItem(-1, "Subject") };
			List<long> licensed = DashboardStaticFields.IsLicenseExcelOK.Keys.ToList();

			new DashboardCall { AdminLicence = true }.Run(context => new PDFReportLogic(5, new PrincipalItem { PrincipalID = 5, Lang = "en" }, templates, false,
				new List<GroupingItem>(), "", 1, null).UpdateData(columns, new List<FieldProperties>()), "", "SupportClientExcelHyperlink", "False");
			// the report's licence check, kept for the sub domain, is not kept past the test
			DashboardStaticFields.IsLicenseExcelOK.Keys.Except(licensed).ToList().ForEach(key => DashboardStaticFields.IsLicenseExcelOK.Remove(key));

			Assert.Equal(new long[] { 11, 12, -1 }, columns.Select(c => c.FieldID));
		}
	}
}
