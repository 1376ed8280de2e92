// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using System.Collections.Generic;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Aspose.Cells
{
	// Turns Style values into NPOI cell styles of one workbook (one NPOI style per distinct Style) and back.
	internal class StyleMap
	{
		private readonly IWorkbook book;
		private readonly Dictionary<string, ICellStyle> byKey = new Dictionary<string, ICellStyle>();
		private readonly Dictionary<short, Style> byIndex = new Dictionary<short, Style>();

		public StyleMap(IWorkbook book)
		{
			this.book = book;
		}

		public Style Read(ICellStyle cellStyle)
		{
			if (cellStyle == null)
			{
				return new Style();
			}
			Style known;
			if (byIndex.TryGetValue(cellStyle.Index, out known))
			{
				return known.Clone();
			}
			Style style = new Style();
			IFont font = cellStyle.GetFont(book);
			style.Font.IsBold = font.IsBold;
			style.Font.IsItalic = font.IsItalic;
			style.Font.Size = (int)System.Math.Round(font.FontHeightInPoints);
			style.Font.Name = font.FontName;
			style.Font.Underline = font.Underline == NPOI.SS.UserModel.FontUnderlineType.None ? Aspose.Cells.FontUnderlineType.None : Aspose.Cells.FontUnderlineType.Single;
			style.HorizontalAlignment = FromNpoi(cellStyle.Alignment);
			style.VerticalAlignment = FromNpoi(cellStyle.VerticalAlignment);
			style.IsTextWrapped = cellStyle.WrapText;
			if (cellStyle.DataFormat != 0)
			{
				style.Custom = cellStyle.GetDataFormatString();
			}
			return style;
		}

		public ICellStyle Get(Style style)
		{
			string key = style.Key();
			ICellStyle cellStyle;
			if (byKey.TryGetValue(key, out cellStyle))
			{
				return cellStyle;
			}
			cellStyle = book.CreateCellStyle();
			IFont font = book.CreateFont();
			font.IsBold = style.Font.IsBold;
			font.IsItalic = style.Font.IsItalic;
			font.FontHeightInPoints = style.Font.Size;
			font.FontName = style.Font.Name;
			font.Underline = style.Font.Underline == Aspose.Cells.FontUnderlineType.None ? NPOI.SS.UserModel.FontUnderlineType.None
				: style.Font.Underline == Aspose.Cells.FontUnderlineType.Double ? NPOI.SS.UserModel.FontUnderlineType.Double : NPOI.SS.UserModel.FontUnderlineType.Single;
			if (!style.Font.Color.IsEmpty)
			{
				if (font is XSSFFont)
				{
					((XSSFFont)font).SetColor(ToXssf(style.Font.Color));
				}
				else
				{
					font.Color = ToHssf(style.Font.Color);
				}
			}
			cellStyle.SetFont(font);
			cellStyle.Alignment = ToHorizontal(style.HorizontalAlignment);
			cellStyle.VerticalAlignment = ToVertical(style.VerticalAlignment);
			cellStyle.WrapText = style.IsTextWrapped;
			if (style.Pattern == BackgroundType.Solid && !style.ForegroundColor.IsEmpty)
			{
				cellStyle.FillPattern = FillPattern.SolidForeground;
				if (cellStyle is XSSFCellStyle)
				{
					((XSSFCellStyle)cellStyle).SetFillForegroundColor(ToXssf(style.ForegroundColor));
				}
				else
				{
					cellStyle.FillForegroundColor = ToHssf(style.ForegroundColor);
				}
			}
			foreach (KeyValuePair<BorderType, KeyValuePair<CellBorderType, System.Drawing.Color>> border in style.Borders)
			{
				SetBorder(cellStyle, border.Key, ToNpoi(border.Value.Key), border.Value.Value);
			}
			if (!string.IsNullOrEmpty(style.Custom))
			{
				cellStyle.DataFormat = book.CreateDataFormat().GetFormat(style.Custom);
			}
			else if (style.Number > 0)
			{
				cellStyle.DataFormat = (short)style.Number;
			}
			byKey[key] = cellStyle;
			byIndex[cellStyle.Index] = style.Clone();
			return cellStyle;
		}

		private void SetBorder(ICellStyle cellStyle, BorderType edge, BorderStyle lineStyle, System.Drawing.Color color)
		{
			XSSFCellStyle xssf = cellStyle as XSSFCellStyle;
			short index = xssf == null ? ToHssf(color) : (short)0;
			switch (edge)
			{
				case BorderType.TopBorder:
					cellStyle.BorderTop = lineStyle;
					if (xssf != null) xssf.SetTopBorderColor(ToXssf(color)); else cellStyle.TopBorderColor = index;
					break;
				case BorderType.BottomBorder:
					cellStyle.BorderBottom = lineStyle;
					if (xssf != null) xssf.SetBottomBorderColor(ToXssf(color)); else cellStyle.BottomBorderColor = index;
					break;
				case BorderType.LeftBorder:
					cellStyle.BorderLeft = lineStyle;
					if (xssf != null) xssf.SetLeftBorderColor(ToXssf(color)); else cellStyle.LeftBorderColor = index;
					break;
				case BorderType.RightBorder:
					cellStyle.BorderRight = lineStyle;
					if (xssf != null) xssf.SetRightBorderColor(ToXssf(color)); else cellStyle.RightBorderColor = index;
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
			if (hssf == null)
			{
				return IndexedColors.Black.Index;
			}
			NPOI.HSSF.Util.HSSFColor similar = hssf.GetCustomPalette().FindSimilarColor(color.R, color.G, color.B);
			return similar != null ? similar.Indexed : IndexedColors.Black.Index;
		}

		private static BorderStyle ToNpoi(CellBorderType type)
		{
			switch (type)
			{
				case CellBorderType.Thin:
					return BorderStyle.Thin;
				case CellBorderType.Thick:
					return BorderStyle.Thick;
				case CellBorderType.Double:
					return BorderStyle.Double;
				default:
					return BorderStyle.None;
			}
		}

		private static HorizontalAlignment ToHorizontal(TextAlignmentType type)
		{
			switch (type)
			{
				case TextAlignmentType.Left:
					return HorizontalAlignment.Left;
				case TextAlignmentType.Center:
					return HorizontalAlignment.Center;
				case TextAlignmentType.Right:
					return HorizontalAlignment.Right;
				case TextAlignmentType.Justify:
					return HorizontalAlignment.Justify;
				default:
					return HorizontalAlignment.General;
			}
		}

		private static VerticalAlignment ToVertical(TextAlignmentType type)
		{
			switch (type)
			{
				case TextAlignmentType.Top:
					return VerticalAlignment.Top;
				case TextAlignmentType.Center:
					return VerticalAlignment.Center;
				case TextAlignmentType.Justify:
					return VerticalAlignment.Justify;
				default:
					return VerticalAlignment.Bottom;
			}
		}

		private static TextAlignmentType FromNpoi(HorizontalAlignment alignment)
		{
			switch (alignment)
			{
				case HorizontalAlignment.Left:
					return TextAlignmentType.Left;
				case HorizontalAlignment.Center:
					return TextAlignmentType.Center;
				case HorizontalAlignment.Right:
					return TextAlignmentType.Right;
				case HorizontalAlignment.Justify:
					return TextAlignmentType.Justify;
				default:
					return TextAlignmentType.General;
			}
		}

		private static TextAlignmentType FromNpoi(VerticalAlignment alignment)
		{
			switch (alignment)
			{
				case VerticalAlignment.Top:
					return TextAlignmentType.Top;
				case VerticalAlignment.Center:
					return TextAlignmentType.Center;
				case VerticalAlignment.Justify:
					return TextAlignmentType.Justify;
				default:
					return TextAlignmentType.Bottom;
			}
		}
	}
}
