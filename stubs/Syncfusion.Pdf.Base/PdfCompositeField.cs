// Stand-in for Syncfusion.Pdf, which is not to be had here (paid licence): the page templates, fields and drawing calls are kept
// as a plain record of what was drawn; nothing is rendered.
using System.Linq;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf
{
	// A text with {0}, {1}, … standing for its fields.
	public class PdfCompositeField : PdfAutomaticField
	{
		public PdfCompositeField(PdfFont font, PdfBrush brush, string text, params PdfAutomaticField[] list)
			: base(font, brush)
		{
			Text = text;
			AutomaticFields = list ?? new PdfAutomaticField[0];
		}

		public string Text { get; set; }

		public PdfAutomaticField[] AutomaticFields { get; set; }

		internal override string Placeholder
		{
			get { return string.Format(Text ?? "", AutomaticFields.Select(f => (object)f.Placeholder).ToArray()); }
		}
	}
}
