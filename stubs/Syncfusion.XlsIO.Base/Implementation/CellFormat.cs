// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using System.Collections.Generic;
using System.Linq;
using NPOI.SS.UserModel;

namespace Syncfusion.XlsIO.Implementation
{
	// The format of one cell as a value; FormatMap turns it into an NPOI cell style.
	internal class CellFormat
	{
		public bool Bold;
		public bool Italic;
		public double Size = 11;
		public System.Drawing.Color? FontColor;
		public ExcelUnderline Underline;
		public string FontName = "Calibri";
		public HorizontalAlignment Horizontal = HorizontalAlignment.General;
		public VerticalAlignment Vertical = VerticalAlignment.Bottom;
		public System.Drawing.Color? Fill;
		public bool Wrap;
		public string NumberFormat;
		public ExcelReadingOrderType ReadingOrder;
		public Dictionary<ExcelBordersIndex, KeyValuePair<ExcelLineStyle, System.Drawing.Color>> Borders = new Dictionary<ExcelBordersIndex, KeyValuePair<ExcelLineStyle, System.Drawing.Color>>();

		public CellFormat Clone()
		{
			CellFormat copy = (CellFormat)MemberwiseClone();
			copy.Borders = new Dictionary<ExcelBordersIndex, KeyValuePair<ExcelLineStyle, System.Drawing.Color>>(Borders);
			return copy;
		}

		public string Key()
		{
			return string.Join("|", Bold, Italic, Size, FontColor.HasValue ? FontColor.Value.ToArgb().ToString() : "", Underline, FontName, Horizontal, Vertical,
				Fill.HasValue ? Fill.Value.ToArgb().ToString() : "", Wrap, NumberFormat, ReadingOrder,
				string.Join(";", Borders.OrderBy(b => b.Key).Select(b => b.Key + ":" + b.Value.Key + ":" + b.Value.Value.ToArgb())));
		}
	}
}
