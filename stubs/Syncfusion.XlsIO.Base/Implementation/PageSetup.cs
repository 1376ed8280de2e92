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
			set
			{
				Sheet.RepeatingRows = string.IsNullOrEmpty(value) ? null : CellRangeAddress.ValueOf(value);
			}
		}

		public ExcelPageOrientation Orientation
		{
			set { Sheet.PrintSetup.Landscape = value == ExcelPageOrientation.Landscape; }
		}

		public double TopMargin
		{
			set { Sheet.SetMargin(MarginType.TopMargin, value); }
		}

		public double BottomMargin
		{
			set { Sheet.SetMargin(MarginType.BottomMargin, value); }
		}

		public double LeftMargin
		{
			set { Sheet.SetMargin(MarginType.LeftMargin, value); }
		}

		public double RightMargin
		{
			set { Sheet.SetMargin(MarginType.RightMargin, value); }
		}
	}
}
