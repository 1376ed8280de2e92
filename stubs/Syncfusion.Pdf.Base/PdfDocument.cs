// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): the page templates, fields and drawing calls are kept
// as a plain record of what was drawn; nothing is rendered.
namespace Syncfusion.Pdf
{
	public class PdfDocument
	{
		public PdfDocument()
		{
			PageSettings = new PdfPageSettings();
			Template = new PdfDocumentTemplate();
		}

		public PdfPageSettings PageSettings { get; set; }

		public PdfDocumentTemplate Template { get; set; }
	}
}
