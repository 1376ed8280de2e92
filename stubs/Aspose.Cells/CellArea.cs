// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
namespace Aspose.Cells
{
	public struct CellArea
	{
		public int StartRow;
		public int StartColumn;
		public int EndRow;
		public int EndColumn;

		public static CellArea CreateCellArea(int startRow, int startColumn, int endRow, int endColumn)
		{
			CellArea area = new CellArea();
			area.StartRow = startRow;
			area.StartColumn = startColumn;
			area.EndRow = endRow;
			area.EndColumn = endColumn;
			return area;
		}

		public static CellArea CreateCellArea(string startCellName, string endCellName)
		{
			NPOI.SS.Util.CellReference start = new NPOI.SS.Util.CellReference(startCellName);
			NPOI.SS.Util.CellReference end = new NPOI.SS.Util.CellReference(endCellName);
			return CreateCellArea(start.Row, start.Col, end.Row, end.Col);
		}
	}
}
