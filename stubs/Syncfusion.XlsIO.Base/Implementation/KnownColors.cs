// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using System.Drawing;

namespace Syncfusion.XlsIO.Implementation
{
	internal static class KnownColors
	{
		public static Color ToColor(ExcelKnownColors color)
		{
			switch (color)
			{
				case ExcelKnownColors.Black: return Color.FromArgb(0, 0, 0);
				case ExcelKnownColors.White: return Color.FromArgb(255, 255, 255);
				case ExcelKnownColors.Red: return Color.FromArgb(255, 0, 0);
				case ExcelKnownColors.Green: return Color.FromArgb(0, 128, 0);
				case ExcelKnownColors.Blue_grey: return Color.FromArgb(102, 102, 153);
				default: return Color.FromArgb(0, 0, 0);
			}
		}
	}
}
