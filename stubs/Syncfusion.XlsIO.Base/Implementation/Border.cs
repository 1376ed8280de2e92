// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
namespace Syncfusion.XlsIO.Implementation
{
	internal class Border : IBorder
	{
		private readonly Borders borders;
		private readonly ExcelBordersIndex index;

		public Border(Borders borders, ExcelBordersIndex index)
		{
			this.borders = borders;
			this.index = index;
		}

		public ExcelLineStyle LineStyle
		{
			set { borders.SetEdges(new[] { index }, value, null); }
		}
	}
}
