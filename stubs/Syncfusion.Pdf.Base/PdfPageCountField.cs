// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): the page templates, fields and drawing calls are kept
// as a plain record of what was drawn; nothing is rendered.
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf
{
	public class PdfPageCountField : PdfAutomaticField
	{
		public PdfPageCountField(PdfFont font, PdfBrush brush)
			: base(font, brush)
		{
		}

		internal override string Placeholder
		{
			get { return "{count}"; }
		}
	}
}
