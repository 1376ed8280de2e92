// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace Aspose.Cells
{
	// Print settings of a sheet. Margins are in inches.
	public class PageSetup
	{
		private readonly Worksheet worksheet;

		internal PageSetup(Worksheet worksheet)
		{
			this.worksheet = worksheet;
		}

		private ISheet Sheet
		{
			get { return worksheet.Sheet; }
		}

		public PageOrientationType Orientation
		{
			set { Sheet.PrintSetup.Landscape = value == PageOrientationType.Landscape; }
		}

		public bool PrintGridlines
		{
			set { Sheet.IsPrintGridlines = value; }
		}

		public int FitToPagesTall
		{
			set
			{
				Sheet.FitToPage = true;
				Sheet.PrintSetup.FitHeight = (short)value;
			}
		}

		// Rows repeated on each printed page, as "$2:$3".
		public string PrintTitleRows
		{
			set
			{
				Sheet.RepeatingRows = string.IsNullOrEmpty(value) ? null : CellRangeAddress.ValueOf(value);
			}
		}

		public double TopMargin
		{
			get { return Sheet.GetMargin(MarginType.TopMargin); }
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

		public double HeaderMargin
		{
			set { Sheet.SetMargin(MarginType.HeaderMargin, value); }
		}

		public double FooterMargin
		{
			set { Sheet.SetMargin(MarginType.FooterMargin, value); }
		}

		// section: 0 left, 1 centre, 2 right; the script uses Excel's codes (&P page, &N pages, &"Font,Style", &size).
		public void SetHeader(int section, string headerScript)
		{
			Set(Sheet.Header, section, headerScript);
		}

		public void SetFooter(int section, string footerScript)
		{
			Set(Sheet.Footer, section, footerScript);
		}

		// The picture is not written into the file (NPOI writes no header pictures).
		public bool SetHeaderPicture(int section, byte[] headerPicture)
		{
			return true;
		}

		private static void Set(IHeaderFooter headerFooter, int section, string script)
		{
			switch (section)
			{
				case 0:
					headerFooter.Left = script ?? "";
					break;
				case 1:
					headerFooter.Center = script ?? "";
					break;
				default:
					headerFooter.Right = script ?? "";
					break;
			}
		}
	}
}
