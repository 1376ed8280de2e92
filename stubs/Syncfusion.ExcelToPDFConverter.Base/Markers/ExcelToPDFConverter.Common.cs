// Stand-in for Syncfusion's ExcelToPdfConverter, which is not to be had here (paid licence): only the settings the code fills
// in are kept; no workbook is converted.
// Code imports Syncfusion.ExcelToPDFConverter.Common and uses nothing of it: the namespace only has to exist.
namespace Syncfusion.ExcelToPDFConverter.Common
{
	public static class __ExcelToPdfNamespaceMarker
	{
	}
}
