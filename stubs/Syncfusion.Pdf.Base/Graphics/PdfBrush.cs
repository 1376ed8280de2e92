// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): the page templates, fields and drawing calls are kept
// as a plain record of what was drawn; nothing is rendered.
namespace Syncfusion.Pdf.Graphics
{
	public abstract class PdfBrush
	{
	}
}
