// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using System.Collections.Generic;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace Aspose.Cells
{
	public class Cells
	{
		private readonly Worksheet worksheet;
		private Style style;

		internal Cells(Worksheet worksheet)
		{
			this.worksheet = worksheet;
			Rows = new RowCollection(worksheet);
		}

		public Cell this[int row, int column]
		{
			get { return new Cell(worksheet, row, column); }
		}

		public RowCollection Rows { get; private set; }

		// The sheet's default style: a change is applied to the cells that have no format of their own.
		public Style Style
		{
			get
			{
				if (style == null)
				{
					style = new Style();
					style.Changed += ApplyDefaultStyle;
				}
				return style;
			}
		}

		public double StandardWidth
		{
			set { worksheet.Sheet.DefaultColumnWidth = value; }
		}

		public Range CreateRange(int firstRow, int firstColumn, int totalRows, int totalColumns)
		{
			return new Range(worksheet, firstRow, firstColumn, firstRow + totalRows - 1, firstColumn + totalColumns - 1);
		}

		// "A1" or "A1:C4".
		public Range CreateRange(string address)
		{
			CellRangeAddress area = CellRangeAddress.ValueOf(address);
			return new Range(worksheet, area.FirstRow, area.FirstColumn, area.LastRow, area.LastColumn);
		}

		// Width in characters, as Excel shows it.
		public void SetColumnWidth(int column, double width)
		{
			worksheet.Sheet.SetColumnWidth(column, (int)System.Math.Min(255 * 256, System.Math.Max(0, width * 256)));
		}

		public double GetColumnWidth(int column)
		{
			return worksheet.Sheet.GetColumnWidth(column) / 256.0;
		}

		// Height in points.
		public void SetRowHeight(int row, double height)
		{
			GetOrCreateRow(row).HeightInPoints = (float)height;
		}

		public double GetRowHeight(int row)
		{
			IRow npoiRow = worksheet.Sheet.GetRow(row);
			return npoiRow != null ? npoiRow.HeightInPoints : worksheet.Sheet.DefaultRowHeightInPoints;
		}

		public Row GetRow(int row)
		{
			return Rows[row];
		}

		public void Merge(int firstRow, int firstColumn, int totalRows, int totalColumns)
		{
			if (totalRows < 1 || totalColumns < 1 || (totalRows == 1 && totalColumns == 1))
			{
				return;
			}
			CellRangeAddress region = new CellRangeAddress(firstRow, firstRow + totalRows - 1, firstColumn, firstColumn + totalColumns - 1);
			for (int i = worksheet.Sheet.NumMergedRegions - 1; i >= 0; i--)
			{
				if (worksheet.Sheet.GetMergedRegion(i).Intersects(region))
				{
					worksheet.Sheet.RemoveMergedRegion(i);
				}
			}
			worksheet.Sheet.AddMergedRegion(region);
		}

		public void InsertRow(int rowIndex)
		{
			ISheet sheet = worksheet.Sheet;
			if (sheet.PhysicalNumberOfRows > 0 && rowIndex <= sheet.LastRowNum)
			{
				sheet.ShiftRows(rowIndex, sheet.LastRowNum, 1, true, false);
			}
		}

		public void DeleteRow(int rowIndex)
		{
			ISheet sheet = worksheet.Sheet;
			IRow row = sheet.GetRow(rowIndex);
			if (row != null)
			{
				sheet.RemoveRow(row);
			}
			if (rowIndex < sheet.LastRowNum)
			{
				sheet.ShiftRows(rowIndex + 1, sheet.LastRowNum, -1, true, false);
			}
		}

		public void ClearRange(int startRow, int startColumn, int endRow, int endColumn)
		{
			for (int r = startRow; r <= endRow; r++)
			{
				IRow row = worksheet.Sheet.GetRow(r);
				if (row == null)
				{
					continue;
				}
				for (int c = startColumn; c <= endColumn; c++)
				{
					ICell cell = row.GetCell(c);
					if (cell != null)
					{
						row.RemoveCell(cell);
					}
				}
			}
		}

		public void HideColumn(int column)
		{
			worksheet.Sheet.SetColumnHidden(column, true);
		}

		public void HideRow(int row)
		{
			GetOrCreateRow(row).ZeroHeight = true;
		}

		internal IRow GetOrCreateRow(int row)
		{
			return worksheet.Sheet.GetRow(row) ?? worksheet.Sheet.CreateRow(row);
		}

		internal ICell GetOrCreateCell(int row, int column)
		{
			IRow npoiRow = GetOrCreateRow(row);
			return npoiRow.GetCell(column) ?? npoiRow.CreateCell(column);
		}

		internal IEnumerable<ICell> ExistingCells()
		{
			foreach (IRow row in worksheet.Sheet)
			{
				foreach (ICell cell in row.Cells)
				{
					yield return cell;
				}
			}
		}

		private void ApplyDefaultStyle(StyleFlag flag)
		{
			List<ICell> plain = new List<ICell>();
			foreach (ICell cell in ExistingCells())
			{
				if (cell.CellStyle == null || cell.CellStyle.Index == 0)
				{
					plain.Add(cell);
				}
			}
			ICellStyle npoiStyle = worksheet.Workbook.Styles.Get(style);
			foreach (ICell cell in plain)
			{
				cell.CellStyle = npoiStyle;
			}
		}
	}
}
