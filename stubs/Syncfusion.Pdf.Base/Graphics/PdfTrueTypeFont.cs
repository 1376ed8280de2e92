// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): the page templates, fields and drawing calls are kept
// as a plain record of what was drawn; nothing is rendered.
namespace Syncfusion.Pdf.Graphics
{
	public class PdfTrueTypeFont : PdfFont
	{
		public PdfTrueTypeFont(System.Drawing.Font prototype, bool unicode)
			: base(prototype.Name, prototype.SizeInPoints)
		{
			Style = prototype.Style;
			Unicode = unicode;
		}

		public System.Drawing.FontStyle Style { get; private set; }

		public bool Unicode { get; private set; }
	}
}
