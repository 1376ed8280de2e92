// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using System.Linq;
using NPOI.SS.UserModel;

namespace Aspose.Cells
{
	public class Row
	{
		private readonly Worksheet worksheet;
		private Style style;

		internal Row(Worksheet worksheet, int index)
		{
			this.worksheet = worksheet;
			Index = index;
		}

		internal int Index { get; private set; }

		public Cell this[int column]
		{
			get { return worksheet.Cells[Index, column]; }
		}

		// null for a row without cells.
		public Cell LastCell
		{
			get
			{
				IRow row = worksheet.Sheet.GetRow(Index);
				return row == null || row.LastCellNum <= 0 ? null : worksheet.Cells[Index, row.LastCellNum - 1];
			}
		}

		// Points.
		public double Height
		{
			set { worksheet.Cells.SetRowHeight(Index, value); }
		}

		// The row's style: each change is applied at once to the cells of the row.
		public Style Style
		{
			get
			{
				if (style == null)
				{
					style = new Style();
					style.Changed += flag => ApplyStyle(style, flag);
				}
				return style;
			}
		}

		public void ApplyStyle(Style style, StyleFlag flag)
		{
			IRow row = worksheet.Sheet.GetRow(Index);
			if (row == null)
			{
				return;
			}
			foreach (int column in row.Cells.Select(c => c.ColumnIndex).ToList())
			{
				Cell cell = worksheet.Cells[Index, column];
				Style cellStyle = cell.GetStyle();
				cellStyle.CopyFrom(style, flag);
				cell.SetStyle(cellStyle);
			}
		}
	}
}
