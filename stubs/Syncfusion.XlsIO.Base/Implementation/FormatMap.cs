// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using System.Collections.Generic;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Syncfusion.XlsIO.Implementation
{
	// One NPOI cell style per distinct CellFormat of a workbook, and the way back.
	internal class FormatMap
	{
		private readonly NPOI.SS.UserModel.IWorkbook book;
		private readonly Dictionary<string, ICellStyle> byKey = new Dictionary<string, ICellStyle>();
		private readonly Dictionary<short, CellFormat> byIndex = new Dictionary<short, CellFormat>();

		public FormatMap(NPOI.SS.UserModel.IWorkbook book)
		{
			this.book = book;
		}

		public CellFormat Read(ICellStyle style)
		{
			if (style == null)
			{
				return new CellFormat();
			}
			CellFormat known;
			if (byIndex.TryGetValue(style.Index, out known))
			{
				return known.Clone();
			}
			// Only font, alignment, wrap and number format are read from a style this map did not
			// create; its fill, borders and font colour are left out, so an Edit on such a cell
			// drops them, unlike XlsIO.
			CellFormat format = new CellFormat();
			NPOI.SS.UserModel.IFont font = style.GetFont(book);
			format.Bold = font.IsBold;
			format.Italic = font.IsItalic;
			format.Size = font.FontHeightInPoints;
			format.FontName = font.FontName;
			// A double underline reads back as Single here, where XlsIO keeps Double.
			format.Underline = font.Underline == FontUnderlineType.None ? ExcelUnderline.None : ExcelUnderline.Single;
			format.Horizontal = style.Alignment;
			format.Vertical = style.VerticalAlignment;
			format.Wrap = style.WrapText;
			if (style.DataFormat != 0)
			{
				format.NumberFormat = style.GetDataFormatString();
			}
			return format;
		}

		public ICellStyle Get(CellFormat format)
		{
			string key = format.Key();
			ICellStyle style;
			if (byKey.TryGetValue(key, out style))
			{
				return style;
			}
			style = book.CreateCellStyle();
			NPOI.SS.UserModel.IFont font = CreateFont(format.Bold, format.Italic, format.Size, format.FontColor, format.Underline, format.FontName);
			style.SetFont(font);
			style.Alignment = format.Horizontal;
			style.VerticalAlignment = format.Vertical;
			style.WrapText = format.Wrap;
			if (format.Fill.HasValue)
			{
				style.FillPattern = FillPattern.SolidForeground;
				if (style is XSSFCellStyle)
				{
					((XSSFCellStyle)style).SetFillForegroundColor(ToXssf(format.Fill.Value));
				}
				else
				{
					style.FillForegroundColor = ToHssf(format.Fill.Value);
				}
			}
			foreach (KeyValuePair<ExcelBordersIndex, KeyValuePair<ExcelLineStyle, System.Drawing.Color>> border in format.Borders)
			{
				SetBorder(style, border.Key, ToNpoi(border.Value.Key), border.Value.Value);
			}
			if (!string.IsNullOrEmpty(format.NumberFormat))
			{
				style.DataFormat = book.CreateDataFormat().GetFormat(format.NumberFormat);
			}
			byKey[key] = style;
			byIndex[style.Index] = format.Clone();
			return style;
		}

		public NPOI.SS.UserModel.IFont CreateFont(bool bold, bool italic, double size, System.Drawing.Color? color, ExcelUnderline underline, string name)
		{
			NPOI.SS.UserModel.IFont font = book.CreateFont();
			font.IsBold = bold;
			font.IsItalic = italic;
			font.FontHeightInPoints = size;
			font.FontName = name;
			font.Underline = underline == ExcelUnderline.None ? FontUnderlineType.None
				: underline == ExcelUnderline.Double ? FontUnderlineType.Double : FontUnderlineType.Single;
			if (color.HasValue)
			{
				if (font is XSSFFont)
				{
					((XSSFFont)font).SetColor(ToXssf(color.Value));
				}
				else
				{
					font.Color = ToHssf(color.Value);
				}
			}
			return font;
		}

		private void SetBorder(ICellStyle style, ExcelBordersIndex edge, BorderStyle lineStyle, System.Drawing.Color color)
		{
			XSSFCellStyle xssf = style as XSSFCellStyle;
			short index = xssf == null ? ToHssf(color) : (short)0;
			switch (edge)
			{
				case ExcelBordersIndex.EdgeTop:
					style.BorderTop = lineStyle;
					if (xssf != null) xssf.SetTopBorderColor(ToXssf(color)); else style.TopBorderColor = index;
					break;
				case ExcelBordersIndex.EdgeBottom:
					style.BorderBottom = lineStyle;
					if (xssf != null) xssf.SetBottomBorderColor(ToXssf(color)); else style.BottomBorderColor = index;
					break;
				case ExcelBordersIndex.EdgeLeft:
					style.BorderLeft = lineStyle;
					if (xssf != null) xssf.SetLeftBorderColor(ToXssf(color)); else style.LeftBorderColor = index;
					break;
				case ExcelBordersIndex.EdgeRight:
					style.BorderRight = lineStyle;
					if (xssf != null) xssf.SetRightBorderColor(ToXssf(color)); else style.RightBorderColor = index;
					break;
			}
		}

		private static XSSFColor ToXssf(System.Drawing.Color color)
		{
			return new XSSFColor(new byte[] { color.R, color.G, color.B });
		}

		private short ToHssf(System.Drawing.Color color)
		{
			HSSFWorkbook hssf = book as HSSFWorkbook;
			NPOI.HSSF.Util.HSSFColor similar = hssf == null ? null : hssf.GetCustomPalette().FindSimilarColor(color.R, color.G, color.B);
			return similar != null ? similar.Indexed : IndexedColors.Black.Index;
		}

		private static BorderStyle ToNpoi(ExcelLineStyle style)
		{
			switch (style)
			{
				case ExcelLineStyle.Thin:
					return BorderStyle.Thin;
				case ExcelLineStyle.Thick:
					return BorderStyle.Thick;
				case ExcelLineStyle.Double:
					return BorderStyle.Double;
				// Any line style but Thin, Thick and Double gives no border in this stub, while
				// XlsIO draws each of its line styles.
				default:
					return BorderStyle.None;
			}
		}
	}
}
