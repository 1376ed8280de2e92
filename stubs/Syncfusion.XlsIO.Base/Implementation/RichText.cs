// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using NPOI.SS.UserModel;

namespace Syncfusion.XlsIO.Implementation
{
	// The rich text of a range's top left cell.
	internal class RichText : IRichTextString
	{
		private readonly Range range;

		public RichText(Range range)
		{
			this.range = range;
		}

		// Characters startIndex to endIndex, both included.
		public void SetFont(int startIndex, int endIndex, IFont font)
		{
			ICell cell = range.Sheet.GetOrCreateCell(range.Row, range.Column);
			NPOI.SS.UserModel.IRichTextString text = cell.CellType == CellType.String ? cell.RichStringCellValue
				: range.Sheet.Owner.Book.GetCreationHelper().CreateRichTextString(range.Text);
			if (text.String.Length == 0)
			{
				return;
			}
			int start = System.Math.Max(0, startIndex);
			int end = System.Math.Min(text.String.Length, endIndex + 1);
			System.Drawing.Color? color = font.RGBColor.IsEmpty ? (System.Drawing.Color?)null : font.RGBColor;
			FontValue value = font as FontValue;
			text.ApplyFont(start, end, range.Sheet.Owner.Formats.CreateFont(font.Bold, false, font.Size, color, font.Underline, value != null ? value.FontName : "Calibri"));
			cell.SetCellValue(text);
		}
	}
}
