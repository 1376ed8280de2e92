// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
// Code imports Syncfusion.XlsIO.Parser.Biff_Records and uses nothing of it: the namespace only has to exist.
namespace Syncfusion.XlsIO.Parser.Biff_Records
{
	public static class __XlsIONamespaceMarker
	{
	}
}
