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
				case ExcelKnownColors.Bright_green: return Color.FromArgb(0, 255, 0);
				case ExcelKnownColors.Blue: return Color.FromArgb(0, 0, 255);
				case ExcelKnownColors.Yellow: return Color.FromArgb(255, 255, 0);
				case ExcelKnownColors.Magenta: return Color.FromArgb(255, 0, 255);
				case ExcelKnownColors.Turquoise: return Color.FromArgb(0, 255, 255);
				case ExcelKnownColors.Dark_red: return Color.FromArgb(128, 0, 0);
				case ExcelKnownColors.Green: return Color.FromArgb(0, 128, 0);
				case ExcelKnownColors.Dark_blue: return Color.FromArgb(0, 0, 128);
				case ExcelKnownColors.Dark_yellow: return Color.FromArgb(128, 128, 0);
				case ExcelKnownColors.Violet: return Color.FromArgb(128, 0, 128);
				case ExcelKnownColors.Teal: return Color.FromArgb(0, 128, 128);
				case ExcelKnownColors.Grey_25_percent: return Color.FromArgb(192, 192, 192);
				case ExcelKnownColors.Grey_50_percent: return Color.FromArgb(128, 128, 128);
				case ExcelKnownColors.Grey_40_percent: return Color.FromArgb(150, 150, 150);
				case ExcelKnownColors.Grey_80_percent: return Color.FromArgb(51, 51, 51);
				case ExcelKnownColors.Orange: return Color.FromArgb(255, 102, 0);
				case ExcelKnownColors.Light_orange: return Color.FromArgb(255, 153, 0);
				case ExcelKnownColors.Gold: return Color.FromArgb(255, 204, 0);
				case ExcelKnownColors.Lime: return Color.FromArgb(153, 204, 0);
				case ExcelKnownColors.Sky_blue: return Color.FromArgb(0, 204, 255);
				case ExcelKnownColors.Light_blue: return Color.FromArgb(51, 102, 255);
				case ExcelKnownColors.Light_green: return Color.FromArgb(204, 255, 204);
				case ExcelKnownColors.Light_yellow: return Color.FromArgb(255, 255, 153);
				case ExcelKnownColors.Pale_blue: return Color.FromArgb(153, 204, 255);
				case ExcelKnownColors.Rose: return Color.FromArgb(255, 153, 204);
				case ExcelKnownColors.Lavender: return Color.FromArgb(204, 153, 255);
				case ExcelKnownColors.Tan: return Color.FromArgb(255, 204, 153);
				case ExcelKnownColors.Blue_grey: return Color.FromArgb(102, 102, 153);
				case ExcelKnownColors.Aqua: return Color.FromArgb(51, 204, 204);
				case ExcelKnownColors.Sea_green: return Color.FromArgb(51, 153, 102);
				case ExcelKnownColors.Olive_green: return Color.FromArgb(51, 51, 0);
				case ExcelKnownColors.Brown: return Color.FromArgb(153, 51, 0);
				case ExcelKnownColors.Indigo: return Color.FromArgb(51, 51, 153);
				default: return Color.FromArgb(0, 0, 0);
			}
		}
	}
}
