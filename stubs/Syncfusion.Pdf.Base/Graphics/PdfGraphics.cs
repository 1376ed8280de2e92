// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): only the page-template calls of the code (whose
// callers, ExcelReportLogic.InsertPDFPagesHeader/Footer, nothing calls); nothing is drawn or rendered.
using System.Drawing;

namespace Syncfusion.Pdf.Graphics
{
	// Nothing renders a page template: drawing on it keeps nothing.
	public class PdfGraphics
	{
		internal PdfGraphics()
		{
		}

		public void DrawString(string s, PdfFont font, PdfBrush brush, RectangleF layoutRectangle, PdfStringFormat format)
		{
		}

		public void DrawImage(PdfImage image, float x, float y, float width, float height)
		{
		}
	}
}
