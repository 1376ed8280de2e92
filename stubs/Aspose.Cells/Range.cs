// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using NPOI.SS.Util;

namespace Aspose.Cells
{
	public class Range
	{
		private readonly Worksheet worksheet;

		internal Range(Worksheet worksheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
		{
			this.worksheet = worksheet;
			FirstRow = firstRow;
			FirstColumn = firstColumn;
			LastRow = lastRow;
			LastColumn = lastColumn;
		}

		internal int FirstRow { get; private set; }

		internal int FirstColumn { get; private set; }

		internal int LastRow { get; private set; }

		internal int LastColumn { get; private set; }

		// "='Sheet'!$A$1:$B$4".
		public string RefersTo
		{
			get
			{
				CellRangeAddress area = new CellRangeAddress(FirstRow, LastRow, FirstColumn, LastColumn);
				string sheet = "'" + worksheet.Name.Replace("'", "''") + "'!";
				string start = new CellReference(FirstRow, FirstColumn, true, true).FormatAsString();
				string end = new CellReference(LastRow, LastColumn, true, true).FormatAsString();
				return "=" + sheet + (start == end ? start : start + ":" + end);
			}
		}

		public double ColumnWidth
		{
			set
			{
				for (int c = FirstColumn; c <= LastColumn; c++)
				{
					worksheet.Cells.SetColumnWidth(c, value);
				}
			}
		}

		public double RowHeight
		{
			set
			{
				for (int r = FirstRow; r <= LastRow; r++)
				{
					worksheet.Cells.SetRowHeight(r, value);
				}
			}
		}

		public void SetStyle(Style style)
		{
			for (int r = FirstRow; r <= LastRow; r++)
			{
				for (int c = FirstColumn; c <= LastColumn; c++)
				{
					worksheet.Cells[r, c].SetStyle(style);
				}
			}
		}
	}
}
