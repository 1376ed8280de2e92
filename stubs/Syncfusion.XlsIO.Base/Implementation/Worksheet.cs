// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using System;
using System.Collections.Generic;
using System.Linq;
using NPOI.SS.UserModel;

namespace Syncfusion.XlsIO.Implementation
{
	internal class Worksheet : IWorksheet
	{
		public Worksheet(Workbook workbook, ISheet sheet)
		{
			Owner = workbook;
			Sheet = sheet;
			HyperLinks = new HyperLinks(this, null);
			Pictures = new Pictures(this);
			PageSetup = new PageSetup(this);
			AutoFilters = new AutoFilters(this);
			HPageBreaks = new HPageBreaks(this);
			Validations = new List<DataValidation>();
		}

		internal Workbook Owner { get; private set; }

		internal ISheet Sheet { get; private set; }

		internal List<DataValidation> Validations { get; private set; }

		public string Name
		{
			get { return Sheet.SheetName; }
		}

		public IWorkbook Workbook
		{
			get { return Owner; }
		}

		// The whole sheet; its indexers give cells and areas.
		public IRange Range
		{
			get { return new Range(this, 1, 1, Sheet.Workbook.SpreadsheetVersion.LastRowIndex + 1, Sheet.Workbook.SpreadsheetVersion.LastColumnIndex + 1); }
		}

		public IRange this[int row, int column]
		{
			get { return new Range(this, row, column, row, column); }
		}

		// From A1 (as XlsIO does for a sheet whose data starts further down) to the last cell that holds anything.
		public IRange UsedRange
		{
			get
			{
				int lastRow = 0;
				int lastColumn = 0;
				foreach (IRow row in Sheet)
				{
					if (row.LastCellNum > 0 && row.Cells.Any(c => c.CellType != CellType.Blank))
					{
						lastRow = Math.Max(lastRow, row.RowNum + 1);
						lastColumn = Math.Max(lastColumn, row.LastCellNum);
					}
				}
				return new Range(this, 1, 1, Math.Max(lastRow, 1), Math.Max(lastColumn, 1));
			}
		}

		// One range per row of the used range.
		public IRange[] Rows
		{
			get
			{
				IRange used = UsedRange;
				List<IRange> rows = new List<IRange>();
				for (int r = used.Row; r <= used.LastRow; r++)
				{
					rows.Add(new Range(this, r, used.Column, r, used.LastColumn));
				}
				return rows.ToArray();
			}
		}

		public IHyperLinks HyperLinks { get; private set; }

		public IPictures Pictures { get; private set; }

		public IPageSetup PageSetup { get; private set; }

		public IAutoFilters AutoFilters { get; private set; }

		public IHPageBreaks HPageBreaks { get; private set; }

		public WorksheetVisibility Visibility
		{
			set
			{
				SheetState state = value == WorksheetVisibility.Hidden ? SheetState.Hidden : SheetState.Visible;
				Owner.Book.SetSheetHidden(Owner.Book.GetSheetIndex(Sheet), state);
			}
		}

		public void InsertRow(int rowIndex)
		{
			if (Sheet.PhysicalNumberOfRows > 0 && rowIndex - 1 <= Sheet.LastRowNum)
			{
				Sheet.ShiftRows(rowIndex - 1, Sheet.LastRowNum, 1, true, false);
			}
		}

		public void ShowColumn(int columnIndex, bool isVisible)
		{
			Sheet.SetColumnHidden(columnIndex - 1, !isVisible);
		}

		public void ShowRow(int rowIndex, bool isVisible)
		{
			GetOrCreateRow(rowIndex).ZeroHeight = !isVisible;
		}

		// Excel's rule with a maximum digit width of 7 pixels (Calibri 11).
		public int ColumnWidthToPixels(double widthInChars)
		{
			return (int)Math.Truncate(((256 * widthInChars + Math.Truncate(128.0 / 7)) / 256) * 7);
		}

		internal void SetColumnWidth(int columnIndex, double value)
		{
			Sheet.SetColumnWidth(columnIndex - 1, (int)Math.Min(255 * 256, Math.Max(0, value * 256)));
		}

		internal void SetRowHeight(int rowIndex, double value)
		{
			GetOrCreateRow(rowIndex).HeightInPoints = (float)value;
		}

		internal IRow GetOrCreateRow(int row)
		{
			return Sheet.GetRow(row - 1) ?? Sheet.CreateRow(row - 1);
		}

		internal ICell GetCell(int row, int column)
		{
			IRow npoiRow = Sheet.GetRow(row - 1);
			return npoiRow != null ? npoiRow.GetCell(column - 1) : null;
		}

		internal ICell GetOrCreateCell(int row, int column)
		{
			IRow npoiRow = GetOrCreateRow(row);
			return npoiRow.GetCell(column - 1) ?? npoiRow.CreateCell(column - 1);
		}

		internal DataValidation GetValidation(Range range)
		{
			DataValidation validation = Validations.FirstOrDefault(v => v.Row == range.Row && v.Column == range.Column && v.LastRow == range.LastRow && v.LastColumn == range.LastColumn);
			if (validation == null)
			{
				validation = new DataValidation(range.Row, range.Column, range.LastRow, range.LastColumn);
				Validations.Add(validation);
			}
			return validation;
		}

		internal void BeforeSave()
		{
			DataValidation.Apply(this);
		}
	}
}
