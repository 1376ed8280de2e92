// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): the page templates, fields and drawing calls are kept
// as a plain record of what was drawn; nothing is rendered.
using System.Collections.Generic;
using System.Drawing;

namespace Syncfusion.Pdf.Graphics
{
	// Keeps what is drawn on it, in order (Drawn): strings with their bounds, images with their place.
	public class PdfGraphics
	{
		private readonly List<string> drawn = new List<string>();

		internal PdfGraphics(SizeF size)
		{
			Size = size;
		}

		public SizeF Size { get; private set; }

		public IList<string> Drawn
		{
			get { return drawn.AsReadOnly(); }
		}

		public void DrawString(string s, PdfFont font, PdfBrush brush, RectangleF layoutRectangle, PdfStringFormat format)
		{
			drawn.Add("text " + layoutRectangle + ": " + s);
		}

		public void DrawImage(PdfImage image, float x, float y, float width, float height)
		{
			drawn.Add("image " + new RectangleF(x, y, width, height));
		}
	}
}
