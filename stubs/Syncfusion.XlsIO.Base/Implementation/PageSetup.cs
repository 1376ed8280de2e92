// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace Syncfusion.XlsIO.Implementation
{
	// Print settings; margins in inches.
	internal class PageSetup : IPageSetup
	{
		private readonly Worksheet worksheet;
		private string printTitleRows;

		public PageSetup(Worksheet worksheet)
		{
			this.worksheet = worksheet;
		}

		private ISheet Sheet
		{
			get { return worksheet.Sheet; }
		}

		// "$1:$2".
		public string PrintTitleRows
		{
			get { return printTitleRows; }
			set
			{
				printTitleRows = value;
				Sheet.RepeatingRows = string.IsNullOrEmpty(value) ? null : CellRangeAddress.ValueOf(value);
			}
		}

		public ExcelPageOrientation Orientation
		{
			get { return Sheet.PrintSetup.Landscape ? ExcelPageOrientation.Landscape : ExcelPageOrientation.Portrait; }
			set { Sheet.PrintSetup.Landscape = value == ExcelPageOrientation.Landscape; }
		}

		public double TopMargin
		{
			get { return Sheet.GetMargin(MarginType.TopMargin); }
			set { Sheet.SetMargin(MarginType.TopMargin, value); }
		}

		public double BottomMargin
		{
			get { return Sheet.GetMargin(MarginType.BottomMargin); }
			set { Sheet.SetMargin(MarginType.BottomMargin, value); }
		}

		public double LeftMargin
		{
			get { return Sheet.GetMargin(MarginType.LeftMargin); }
			set { Sheet.SetMargin(MarginType.LeftMargin, value); }
		}

		public double RightMargin
		{
			get { return Sheet.GetMargin(MarginType.RightMargin); }
			set { Sheet.SetMargin(MarginType.RightMargin, value); }
		}
	}
}
