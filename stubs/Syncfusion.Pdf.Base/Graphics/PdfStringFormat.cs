// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): the page templates, fields and drawing calls are kept
// as a plain record of what was drawn; nothing is rendered.
namespace Syncfusion.Pdf.Graphics
{
	public class PdfStringFormat
	{
		public PdfTextAlignment Alignment { get; set; }

		public bool RightToLeft { get; set; }
	}
}
