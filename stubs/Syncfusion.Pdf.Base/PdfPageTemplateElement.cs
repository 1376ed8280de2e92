// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): the page templates, fields and drawing calls are kept
// as a plain record of what was drawn; nothing is rendered.
using System.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf
{
	public class PdfPageTemplateElement
	{
		public PdfPageTemplateElement(RectangleF bounds)
		{
			Bounds = bounds;
			Graphics = new PdfGraphics(bounds.Size);
		}

		public PdfPageTemplateElement(Rectangle bounds)
			: this((RectangleF)bounds)
		{
		}

		public RectangleF Bounds { get; private set; }

		public PdfGraphics Graphics { get; private set; }
	}
}
