// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): the page templates, fields and drawing calls are kept
// as a plain record of what was drawn; nothing is rendered.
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
