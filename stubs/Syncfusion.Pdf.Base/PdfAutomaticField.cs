// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): only the page-template calls of the code (whose
// callers, ExcelReportLogic.InsertPDFPagesHeader/Footer, nothing calls); nothing is drawn or rendered.
using System.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf
{
	// A value filled in when a page is drawn (page number, page count).
	public abstract class PdfAutomaticField
	{
		public RectangleF Bounds { set { } }

		public void Draw(PdfGraphics graphics)
		{
		}
	}
}
