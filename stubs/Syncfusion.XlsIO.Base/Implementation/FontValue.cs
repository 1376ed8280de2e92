// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
namespace Syncfusion.XlsIO.Implementation
{
	// A font made by IWorkbook.CreateFont, to be given to IRichTextString.SetFont.
	internal class FontValue : IFont
	{
		public FontValue()
		{
			Size = 11;
			FontName = "Calibri";
		}

		public bool Bold { get; set; }

		public double Size { get; set; }

		public ExcelKnownColors Color
		{
			set { RGBColor = KnownColors.ToColor(value); }
		}

		public System.Drawing.Color RGBColor { get; set; }

		public ExcelUnderline Underline { get; set; }

		public string FontName { get; set; }
	}
}
