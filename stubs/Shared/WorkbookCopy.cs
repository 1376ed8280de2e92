// Part of the stand-ins for Aspose.Cells and Syncfusion.XlsIO, which are not to be had here (paid licences): both save
// their NPOI workbook in the other file format through this copy. Each of the two projects compiles this one file.
using NPOI.SS.UserModel;
using NPOI.SS.Util;

// Copies sheets, values, column widths, row heights and merged regions from one NPOI workbook into another of the other
// file format (xls to xlsx or back). Cell formats go over too (colours as palette indexes).
internal static class WorkbookCopy
{
	public static IWorkbook Copy(IWorkbook source, IWorkbook target)
	{
		IDataFormat formats = target.CreateDataFormat();
		System.Collections.Generic.Dictionary<short, ICellStyle> styles = new System.Collections.Generic.Dictionary<short, ICellStyle>();
		for (int s = 0; s < source.NumberOfSheets; s++)
		{
			ISheet from = source.GetSheetAt(s);
			ISheet to = target.CreateSheet(from.SheetName);
			to.IsRightToLeft = from.IsRightToLeft;
			for (int r = from.FirstRowNum; r <= from.LastRowNum; r++)
			{
				IRow fromRow = from.GetRow(r);
				if (fromRow == null)
				{
					continue;
				}
				IRow toRow = to.CreateRow(r);
				toRow.Height = fromRow.Height;
				for (int c = 0; c < fromRow.LastCellNum; c++)
				{
					ICell fromCell = fromRow.GetCell(c);
					if (fromCell == null)
					{
						continue;
					}
					ICell toCell = toRow.CreateCell(c);
					toCell.CellStyle = CopyStyle(fromCell.CellStyle, source, target, formats, styles);
					// A formula goes over only as its cached result, and an error cell stays
					// empty. Aspose.Cells and XlsIO keep formulas and error values when they save
					// in the other format.
					CellType type = fromCell.CellType == CellType.Formula ? fromCell.CachedFormulaResultType : fromCell.CellType;
					switch (type)
					{
						case CellType.Numeric:
							toCell.SetCellValue(fromCell.NumericCellValue);
							break;
						case CellType.Boolean:
							toCell.SetCellValue(fromCell.BooleanCellValue);
							break;
						case CellType.String:
							toCell.SetCellValue(fromCell.StringCellValue);
							break;
					}
				}
			}
			int lastColumn = 0;
			for (int r = from.FirstRowNum; r <= from.LastRowNum; r++)
			{
				IRow row = from.GetRow(r);
				if (row != null && row.LastCellNum > lastColumn)
				{
					lastColumn = row.LastCellNum;
				}
			}
			for (int c = 0; c < lastColumn; c++)
			{
				to.SetColumnWidth(c, from.GetColumnWidth(c));
				to.SetColumnHidden(c, from.IsColumnHidden(c));
			}
			for (int m = 0; m < from.NumMergedRegions; m++)
			{
				CellRangeAddress region = from.GetMergedRegion(m);
				to.AddMergedRegion(region.Copy());
			}
		}
		return target;
	}

	// Alignment, wrapping, borders, fill, font and number format; colours go over as palette indexes.
	private static ICellStyle CopyStyle(ICellStyle source, NPOI.SS.UserModel.IWorkbook sourceBook, NPOI.SS.UserModel.IWorkbook target, IDataFormat formats, System.Collections.Generic.Dictionary<short, ICellStyle> styles)
	{
		if (source == null || source.Index == 0)
		{
			return target.GetCellStyleAt(0);
		}
		ICellStyle copy;
		if (styles.TryGetValue(source.Index, out copy))
		{
			return copy;
		}
		copy = target.CreateCellStyle();
		copy.Alignment = source.Alignment;
		copy.VerticalAlignment = source.VerticalAlignment;
		copy.WrapText = source.WrapText;
		copy.BorderTop = source.BorderTop;
		copy.BorderBottom = source.BorderBottom;
		copy.BorderLeft = source.BorderLeft;
		copy.BorderRight = source.BorderRight;
		copy.TopBorderColor = source.TopBorderColor;
		copy.BottomBorderColor = source.BottomBorderColor;
		copy.LeftBorderColor = source.LeftBorderColor;
		copy.RightBorderColor = source.RightBorderColor;
		copy.FillPattern = source.FillPattern;
		copy.FillForegroundColor = source.FillForegroundColor;
		copy.FillBackgroundColor = source.FillBackgroundColor;
		copy.DataFormat = formats.GetFormat(source.GetDataFormatString());
		NPOI.SS.UserModel.IFont sourceFont = source.GetFont(sourceBook);
		NPOI.SS.UserModel.IFont font = target.CreateFont();
		font.IsBold = sourceFont.IsBold;
		font.IsItalic = sourceFont.IsItalic;
		font.FontHeightInPoints = sourceFont.FontHeightInPoints;
		font.FontName = sourceFont.FontName;
		font.Underline = sourceFont.Underline;
		font.Color = sourceFont.Color;
		copy.SetFont(font);
		styles[source.Index] = copy;
		return copy;
	}
}
