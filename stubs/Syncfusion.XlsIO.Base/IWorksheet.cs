// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.

namespace Syncfusion.XlsIO
{
	public interface IWorksheet
	{
		string Name { get; }

		IWorkbook Workbook { get; }

		IRange Range { get; }

		IRange this[int row, int column] { get; }

		IRange UsedRange { get; }

		IRange[] Rows { get; }

		IHyperLinks HyperLinks { get; }

		IPictures Pictures { get; }

		IPageSetup PageSetup { get; }

		IAutoFilters AutoFilters { get; }

		IHPageBreaks HPageBreaks { get; }

		WorksheetVisibility Visibility { set; }

		void InsertRow(int rowIndex);

		void ShowColumn(int columnIndex, bool isVisible);

		void ShowRow(int rowIndex, bool isVisible);

		int ColumnWidthToPixels(double widthInChars);
	}
}
