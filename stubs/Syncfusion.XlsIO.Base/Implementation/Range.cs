// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace Syncfusion.XlsIO.Implementation
{
	// A rectangle of cells of a sheet, rows and columns from 1. Values and formats are read from the top left cell and written
	// to every cell.
	internal class Range : IRange
	{
		private const long MaxCellsToCreate = 1000000;

		public Range(Worksheet worksheet, int row, int column, int lastRow, int lastColumn)
		{
			Sheet = worksheet;
			Row = Math.Min(row, lastRow);
			Column = Math.Min(column, lastColumn);
			LastRow = Math.Max(row, lastRow);
			LastColumn = Math.Max(column, lastColumn);
		}

		internal Worksheet Sheet { get; private set; }

		public int Row { get; private set; }

		public int Column { get; private set; }

		public int LastRow { get; private set; }

		public int LastColumn { get; private set; }

		public IRange this[int row, int column]
		{
			get { return new Range(Sheet, row, column, row, column); }
		}

		public IRange this[int row, int column, int lastRow, int lastColumn]
		{
			get { return new Range(Sheet, row, column, lastRow, lastColumn); }
		}

		// "B3" or "A1:C4".
		public IRange this[string name]
		{
			get
			{
				CellRangeAddress area = CellRangeAddress.ValueOf(name);
				return new Range(Sheet, area.FirstRow + 1, area.FirstColumn + 1, area.LastRow + 1, area.LastColumn + 1);
			}
		}

		private ICell First
		{
			get { return Sheet.GetCell(Row, Column); }
		}

		// What Excel shows in the top left cell.
		public string Text
		{
			get
			{
				ICell cell = First;
				return cell == null ? "" : new DataFormatter(CultureInfo.CurrentCulture).FormatCellValue(cell);
			}
			set
			{
				foreach (ICell cell in Cells(true))
				{
					cell.SetCellValue(Limit(value));
				}
			}
		}

		// The value of the top left cell as a string; a value written that reads as a number is kept as a number.
		public string Value
		{
			get
			{
				ICell cell = First;
				if (cell == null)
				{
					return "";
				}
				switch (cell.CellType)
				{
					case CellType.String:
						return cell.StringCellValue;
					case CellType.Numeric:
						return DateUtil.IsCellDateFormatted(cell) ? cell.DateCellValue.ToString() : cell.NumericCellValue.ToString(CultureInfo.CurrentCulture);
					case CellType.Boolean:
						return cell.BooleanCellValue ? "TRUE" : "FALSE";
					case CellType.Formula:
						return "=" + cell.CellFormula;
					default:
						return "";
				}
			}
			set
			{
				double number;
				bool isNumber = !string.IsNullOrEmpty(value) && (value == "0" || !value.StartsWith("0") || value.StartsWith("0.")) && double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out number);
				foreach (ICell cell in Cells(true))
				{
					if (isNumber && double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
					{
						cell.SetCellValue(number);
					}
					else if (string.IsNullOrEmpty(value))
					{
						cell.SetBlank();
					}
					else
					{
						cell.SetCellValue(Limit(value));
					}
				}
			}
		}

		public double Number
		{
			set
			{
				foreach (ICell cell in Cells(true))
				{
					cell.SetCellValue(value);
				}
			}
		}

		public string NumberFormat
		{
			set { Edit(f => f.NumberFormat = value); }
		}

		public bool HasDateTime
		{
			get
			{
				ICell cell = First;
				return cell != null && cell.CellType == CellType.Numeric && DateUtil.IsCellDateFormatted(cell);
			}
		}

		public DateTime DateTime
		{
			get
			{
				ICell cell = First;
				return cell != null && cell.CellType == CellType.Numeric && cell.DateCellValue.HasValue ? cell.DateCellValue.Value : DateTime.MinValue;
			}
			set
			{
				foreach (ICell cell in Cells(true))
				{
					cell.SetCellValue(value);
				}
				if (!HasDateTime)
				{
					Edit(f => f.NumberFormat = "m/d/yyyy");
				}
			}
		}

		public IStyle CellStyle
		{
			get { return new RangeStyle(this); }
		}

		// Characters.
		public double ColumnWidth
		{
			get { return Sheet.Sheet.GetColumnWidth(Column - 1) / 256.0; }
			set
			{
				for (int c = Column; c <= LastColumn; c++)
				{
					Sheet.SetColumnWidth(c, value);
				}
			}
		}

		// Points.
		public double RowHeight
		{
			get
			{
				IRow row = Sheet.Sheet.GetRow(Row - 1);
				return row != null ? row.HeightInPoints : Sheet.Sheet.DefaultRowHeightInPoints;
			}
			set
			{
				for (int r = Row; r <= LastRow; r++)
				{
					Sheet.SetRowHeight(r, value);
				}
			}
		}

		// "'Sheet1'!$A$1:$B$2".
		public string AddressGlobal
		{
			get { return "'" + Sheet.Name.Replace("'", "''") + "'!" + Address(true); }
		}

		public IRange EntireRow
		{
			get { return new Range(Sheet, Row, 1, LastRow, Sheet.Sheet.Workbook.SpreadsheetVersion.LastColumnIndex + 1); }
		}

		public IBorders Borders
		{
			get { return new Borders(this, false); }
		}

		public IDataValidation DataValidation
		{
			get { return Sheet.GetValidation(this); }
		}

		public IHyperLinks Hyperlinks
		{
			get { return new HyperLinks(Sheet, this); }
		}

		public IRichTextString RichText
		{
			get { return new RichText(this); }
		}

		public bool WrapText
		{
			set { Edit(f => f.Wrap = value); }
		}

		public ExcelVAlign VerticalAlignment
		{
			set { Edit(f => f.Vertical = RangeStyle.ToNpoi(value)); }
		}

		public void Merge()
		{
			if (Row == LastRow && Column == LastColumn)
			{
				return;
			}
			UnMerge();
			Sheet.Sheet.AddMergedRegion(Area());
		}

		public void UnMerge()
		{
			CellRangeAddress area = Area();
			for (int i = Sheet.Sheet.NumMergedRegions - 1; i >= 0; i--)
			{
				if (Sheet.Sheet.GetMergedRegion(i).Intersects(area))
				{
					Sheet.Sheet.RemoveMergedRegion(i);
				}
			}
		}

		public void BorderAround(ExcelLineStyle borderLine, System.Drawing.Color borderColor)
		{
			new Borders(this, false).SetEdges(new[] { ExcelBordersIndex.EdgeTop, ExcelBordersIndex.EdgeBottom, ExcelBordersIndex.EdgeLeft, ExcelBordersIndex.EdgeRight }, borderLine, borderColor);
		}

		public void BorderInside(ExcelLineStyle borderLine, System.Drawing.Color borderColor)
		{
			new Borders(this, false).SetEdges(new[] { ExcelBordersIndex.InsideHorizontal, ExcelBordersIndex.InsideVertical }, borderLine, borderColor);
		}

		public void Clear()
		{
			Clear(ExcelClearOptions.ClearAll);
		}

		// ClearAll, the one option the code gives: the cells go, values and formats.
		public void Clear(ExcelClearOptions option)
		{
			// The option is not read: every existing cell of the range is removed with its value
			// and format, whereas XlsIO clears only the contents or only the formats when asked.
			foreach (ICell cell in Cells(false).ToList())
			{
				cell.Row.RemoveCell(cell);
			}
		}

		// Values, formats and row heights of this range into the destination, cell by cell from its top left cell.
		public IRange CopyTo(IRange destination, ExcelCopyRangeOptions options)
		{
			// The options argument is not read; values, formula text, styles and merged areas are
			// copied whatever it asks.
			Range target = (Range)destination;
			for (int r = Row; r <= LastRow; r++)
			{
				for (int c = Column; c <= LastColumn; c++)
				{
					ICell from = Sheet.GetCell(r, c);
					int toRow = target.Row + r - Row;
					int toColumn = target.Column + c - Column;
					if (from == null)
					{
						ICell existing = target.Sheet.GetCell(toRow, toColumn);
						if (existing != null)
						{
							existing.Row.RemoveCell(existing);
						}
						continue;
					}
					ICell to = target.Sheet.GetOrCreateCell(toRow, toColumn);
					switch (from.CellType)
					{
						case CellType.String:
							to.SetCellValue(from.StringCellValue);
							break;
						case CellType.Numeric:
							to.SetCellValue(from.NumericCellValue);
							break;
						case CellType.Boolean:
							to.SetCellValue(from.BooleanCellValue);
							break;
						case CellType.Formula:
							to.SetCellFormula(from.CellFormula);
							break;
						default:
							to.SetBlank();
							break;
					}
					to.CellStyle = target.Sheet.Owner == Sheet.Owner ? from.CellStyle : target.Sheet.Owner.Formats.Get(Sheet.Owner.Formats.Read(from.CellStyle));
				}
			}
			for (int m = 0; m < Sheet.Sheet.NumMergedRegions; m++)
			{
				CellRangeAddress region = Sheet.Sheet.GetMergedRegion(m);
				if (region.FirstRow >= Row - 1 && region.LastRow <= LastRow - 1 && region.FirstColumn >= Column - 1 && region.LastColumn <= LastColumn - 1)
				{
					new Range(target.Sheet, target.Row + region.FirstRow + 1 - Row, target.Column + region.FirstColumn + 1 - Column,
						target.Row + region.LastRow + 1 - Row, target.Column + region.LastColumn + 1 - Column).Merge();
				}
			}
			return target;
		}

		public void FreezePanes()
		{
			Sheet.Sheet.CreateFreezePane(Column - 1, Row - 1);
		}

		public void AutofitRows()
		{
			for (int r = Row; r <= Math.Min(LastRow, Sheet.Sheet.LastRowNum + 1); r++)
			{
				IRow row = Sheet.Sheet.GetRow(r - 1);
				if (row != null)
				{
					// A height of -1 puts the row back to the sheet's default height; nothing is
					// measured, so wrapped or large text does not make the row taller as XlsIO's
					// autofit does.
					row.Height = -1;
				}
			}
		}

		internal CellFormat Read()
		{
			ICell cell = First;
			return Sheet.Owner.Formats.Read(cell != null ? cell.CellStyle : null);
		}

		// Changes the format of every cell of the range.
		internal void Edit(Action<CellFormat> change)
		{
			Dictionary<short, ICellStyle> done = new Dictionary<short, ICellStyle>();
			foreach (ICell cell in Cells(true))
			{
				short index = cell.CellStyle != null ? cell.CellStyle.Index : (short)0;
				ICellStyle style;
				if (!done.TryGetValue(index, out style))
				{
					CellFormat format = Sheet.Owner.Formats.Read(cell.CellStyle);
					change(format);
					style = Sheet.Owner.Formats.Get(format);
					done[index] = style;
				}
				cell.CellStyle = style;
			}
		}

		// The range's cells: all of them when create is true (or only those that exist, for a range too large to fill),
		// else only those that exist.
		internal IEnumerable<ICell> Cells(bool create)
		{
			long count = (long)(LastRow - Row + 1) * (LastColumn - Column + 1);
			// Above a million cells, such as a whole column or the whole sheet, only cells that
			// already exist are written, so a value or format set on such a range does not reach
			// empty cells, unlike XlsIO.
			if (create && count <= MaxCellsToCreate)
			{
				for (int r = Row; r <= LastRow; r++)
				{
					for (int c = Column; c <= LastColumn; c++)
					{
						yield return Sheet.GetOrCreateCell(r, c);
					}
				}
				yield break;
			}
			List<ICell> existing = new List<ICell>();
			foreach (IRow row in Sheet.Sheet)
			{
				if (row.RowNum + 1 < Row || row.RowNum + 1 > LastRow)
				{
					continue;
				}
				existing.AddRange(row.Cells.Where(c => c.ColumnIndex + 1 >= Column && c.ColumnIndex + 1 <= LastColumn));
			}
			foreach (ICell cell in existing)
			{
				yield return cell;
			}
		}

		internal CellRangeAddress Area()
		{
			return new CellRangeAddress(Row - 1, LastRow - 1, Column - 1, LastColumn - 1);
		}

		private string Address(bool absolute)
		{
			string start = new CellReference(Row - 1, Column - 1, absolute, absolute).FormatAsString();
			string end = new CellReference(LastRow - 1, LastColumn - 1, absolute, absolute).FormatAsString();
			return start == end ? start : start + ":" + end;
		}

		private static string Limit(string value)
		{
			return value != null && value.Length > 32767 ? value.Substring(0, 32767) : value;
		}
	}
}
