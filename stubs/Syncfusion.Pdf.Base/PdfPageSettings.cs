// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): only the page-template calls of the code (whose
// callers, ExcelReportLogic.InsertPDFPagesHeader/Footer, nothing calls); nothing is drawn or rendered.
using System.Drawing;

namespace Syncfusion.Pdf
{
	public class PdfPageSettings
	{
		// Points: A4, the default size, as nothing sets another.
		public SizeF Size
		{
			get { return new SizeF(595, 842); }
		}

		public float Width
		{
			get { return Size.Width; }
		}
	}
}
