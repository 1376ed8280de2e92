// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): only the page-template calls of the code (whose
// callers, ExcelReportLogic.InsertPDFPagesHeader/Footer, nothing calls); nothing is drawn or rendered.
namespace Syncfusion.Pdf.Graphics
{
	public class PdfBitmap : PdfImage
	{
		private readonly System.Drawing.Image image;

		public PdfBitmap(System.Drawing.Image image)
		{
			this.image = image;
		}

		public override int Width
		{
			get { return image.Width; }
		}

		public override int Height
		{
			get { return image.Height; }
		}
	}
}
