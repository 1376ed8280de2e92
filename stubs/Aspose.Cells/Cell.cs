// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using System;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace Aspose.Cells
{
	public class Cell
	{
		private readonly Worksheet worksheet;

		internal Cell(Worksheet worksheet, int row, int column)
		{
			this.worksheet = worksheet;
			Row = row;
			Column = column;
		}

		public int Row { get; private set; }

		public int Column { get; private set; }

		public string Name
		{
			get { return new CellReference(Row, Column).FormatAsString(); }
		}

		private ICell Existing
		{
			get
			{
				IRow row = worksheet.Sheet.GetRow(Row);
				return row != null ? row.GetCell(Column) : null;
			}
		}

		// string, double, bool or DateTime (a number in a date format); null for an empty cell.
		public object Value
		{
			get
			{
				ICell cell = Existing;
				if (cell == null)
				{
					return null;
				}
				CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
				switch (type)
				{
					case CellType.String:
						return cell.StringCellValue;
					case CellType.Numeric:
						if (DateUtil.IsCellDateFormatted(cell))
						{
							return cell.DateCellValue;
						}
						return cell.NumericCellValue;
					case CellType.Boolean:
						return cell.BooleanCellValue;
					default:
						return null;
				}
			}
			set
			{
				if (value == null)
				{
					ICell cell = Existing;
					if (cell != null)
					{
						cell.SetBlank();
					}
				}
				else if (value is string)
				{
					PutValue((string)value);
				}
				else if (value is DateTime)
				{
					PutValue((DateTime)value);
				}
				else if (value is bool)
				{
					worksheet.Cells.GetOrCreateCell(Row, Column).SetCellValue((bool)value);
				}
				else if (value is IConvertible && IsNumber(value))
				{
					PutValue(Convert.ToDouble(value));
				}
				else
				{
					PutValue(value.ToString());
				}
			}
		}

		// The text of the HTML is kept; its markup is not turned into rich text.
		public string HtmlString
		{
			set { PutValue(HtmlText(value)); }
		}

		public void PutValue(string value)
		{
			ICell cell = worksheet.Cells.GetOrCreateCell(Row, Column);
			if (value == null)
			{
				cell.SetBlank();
			}
			else
			{
				cell.SetCellValue(value.Length > 32767 ? value.Substring(0, 32767) : value);
			}
		}

		public void PutValue(double value)
		{
			worksheet.Cells.GetOrCreateCell(Row, Column).SetCellValue(value);
		}

		public void PutValue(DateTime value)
		{
			ICell cell = worksheet.Cells.GetOrCreateCell(Row, Column);
			cell.SetCellValue(value);
			if (!DateUtil.IsCellDateFormatted(cell))
			{
				Style style = GetStyle();
				style.Custom = "dd/mm/yyyy hh:mm";
				SetStyle(style);
			}
		}

		public Style GetStyle()
		{
			ICell cell = Existing;
			return worksheet.Workbook.Styles.Read(cell != null ? cell.CellStyle : null);
		}

		public void SetStyle(Style style)
		{
			worksheet.Cells.GetOrCreateCell(Row, Column).CellStyle = worksheet.Workbook.Styles.Get(style);
		}

		private static bool IsNumber(object value)
		{
			return value is int || value is long || value is short || value is byte || value is double || value is float || value is decimal
				|| value is uint || value is ulong || value is ushort || value is sbyte;
		}

		// The text of an HTML fragment (through HtmlAgilityPack): a line break for <br> and after each paragraph, div and list item.
		internal static string HtmlText(string html)
		{
			if (string.IsNullOrEmpty(html))
			{
				return html;
			}
			HtmlAgilityPack.HtmlDocument document = new HtmlAgilityPack.HtmlDocument();
			document.LoadHtml(html);
			System.Text.StringBuilder text = new System.Text.StringBuilder();
			AppendText(document.DocumentNode, text);
			return text.ToString().Trim();
		}

		private static void AppendText(HtmlAgilityPack.HtmlNode node, System.Text.StringBuilder text)
		{
			if (node.NodeType == HtmlAgilityPack.HtmlNodeType.Text)
			{
				text.Append(System.Net.WebUtility.HtmlDecode(((HtmlAgilityPack.HtmlTextNode)node).Text));
				return;
			}
			foreach (HtmlAgilityPack.HtmlNode child in node.ChildNodes)
			{
				AppendText(child, text);
			}
			if (node.Name == "br" || node.Name == "p" || node.Name == "div" || node.Name == "li")
			{
				text.Append('\n');
			}
		}
	}
}
