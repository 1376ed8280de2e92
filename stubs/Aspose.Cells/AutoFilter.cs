// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using NPOI.SS.Util;

namespace Aspose.Cells
{
	public class AutoFilter
	{
		private readonly Worksheet worksheet;

		internal AutoFilter(Worksheet worksheet)
		{
			this.worksheet = worksheet;
		}

		public void SetRange(int row, int startColumn, int endColumn)
		{
			worksheet.Sheet.SetAutoFilter(new CellRangeAddress(row, row, startColumn, endColumn));
		}
	}
}
