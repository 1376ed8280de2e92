// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): only the page-template calls of the code (whose
// callers, ExcelReportLogic.InsertPDFPagesHeader/Footer, nothing calls); nothing is drawn or rendered.
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf
{
	// A text with {0}, {1}, … standing for its fields.
	public class PdfCompositeField : PdfAutomaticField
	{
		public PdfCompositeField(PdfFont font, PdfBrush brush, string text, params PdfAutomaticField[] list)
		{
		}
	}
}
