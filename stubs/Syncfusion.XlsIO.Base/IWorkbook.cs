// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using System.IO;

namespace Syncfusion.XlsIO
{
	public interface IWorkbook
	{
		IWorksheets Worksheets { get; }

		INames Names { get; }

		ExcelVersion Version { set; }

		bool IsRightToLeft { get; set; }

		IFont CreateFont();

		void SaveAs(Stream stream, ExcelSaveType saveType);

		void SaveAs(string fileName, ExcelSaveType saveType);

		void Close();
	}
}
