// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using System;

namespace Syncfusion.XlsIO
{
	public interface IRange
	{
		IRange this[int row, int column] { get; }

		IRange this[int row, int column, int lastRow, int lastColumn] { get; }

		IRange this[string name] { get; }

		string Text { get; set; }

		string Value { get; set; }

		double Number { set; }

		string NumberFormat { set; }

		DateTime DateTime { get; set; }

		bool HasDateTime { get; }

		IStyle CellStyle { get; }

		double ColumnWidth { get; set; }

		double RowHeight { get; set; }

		string AddressGlobal { get; }

		int Row { get; }

		int Column { get; }

		int LastRow { get; }

		int LastColumn { get; }

		IRange EntireRow { get; }

		IBorders Borders { get; }

		IDataValidation DataValidation { get; }

		IHyperLinks Hyperlinks { get; }

		IRichTextString RichText { get; }

		bool WrapText { set; }

		ExcelVAlign VerticalAlignment { set; }

		void Merge();

		void UnMerge();

		void BorderAround(ExcelLineStyle borderLine, System.Drawing.Color borderColor);

		void BorderInside(ExcelLineStyle borderLine, System.Drawing.Color borderColor);

		void Clear();

		void Clear(ExcelClearOptions option);

		IRange CopyTo(IRange destination, ExcelCopyRangeOptions options);

		void FreezePanes();

		void AutofitRows();
	}
}
