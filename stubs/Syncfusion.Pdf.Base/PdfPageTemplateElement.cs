// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): only the page-template calls of the code (whose
// callers, ExcelReportLogic.InsertPDFPagesHeader/Footer, nothing calls); nothing is drawn or rendered.
using System.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf
{
	public class PdfPageTemplateElement
	{
		public PdfPageTemplateElement(Rectangle bounds)
		{
			Graphics = new PdfGraphics();
		}

		public PdfGraphics Graphics { get; private set; }
	}
}
