// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): the page templates, fields and drawing calls are kept
// as a plain record of what was drawn; nothing is rendered.
using System.Drawing;

namespace Syncfusion.Pdf
{
	public class PdfPageSettings
	{
		public PdfPageSettings()
		{
			Size = new SizeF(595, 842);
		}

		// Points; A4 unless set.
		public SizeF Size { get; set; }

		public float Width
		{
			get { return Size.Width; }
			set { Size = new SizeF(value, Size.Height); }
		}

		public float Height
		{
			get { return Size.Height; }
			set { Size = new SizeF(Size.Width, value); }
		}
	}
}
