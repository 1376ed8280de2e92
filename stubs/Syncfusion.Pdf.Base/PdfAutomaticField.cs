// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): the page templates, fields and drawing calls are kept
// as a plain record of what was drawn; nothing is rendered.
using System.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf
{
	// A value filled in when a page is drawn (page number, page count).
	public abstract class PdfAutomaticField
	{
		protected PdfAutomaticField(PdfFont font, PdfBrush brush)
		{
			Font = font;
			Brush = brush;
		}

		public PdfFont Font { get; set; }

		public PdfBrush Brush { get; set; }

		public RectangleF Bounds { get; set; }

		// The text the field stands for in a template that is not drawn on a page yet.
		internal abstract string Placeholder { get; }

		public virtual void Draw(PdfGraphics graphics)
		{
			graphics.DrawString(Placeholder, Font, Brush, Bounds, null);
		}
	}
}
