// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): only the page-template calls of the code (whose
// callers, ExcelReportLogic.InsertPDFPagesHeader/Footer, nothing calls); nothing is drawn or rendered.
namespace Syncfusion.Pdf.Graphics
{
	public abstract class PdfFont
	{
	}
}
