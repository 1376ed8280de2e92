// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
using System.Linq;

namespace Aspose.Pdf
{
	public class Cell
	{
		public Cell()
		{
			Paragraphs = new Paragraphs();
			Margin = new MarginInfo();
			ColSpan = 1;
		}

		public Paragraphs Paragraphs { get; private set; }

		public MarginInfo Margin { get; set; }

		public HorizontalAlignment Alignment { get; set; }

		public VerticalAlignment VerticalAlignment { get; set; }

		public Color BackgroundColor { get; set; }

		public BorderInfo Border { get; set; }

		public int ColSpan { get; set; }

		internal string GetText()
		{
			return string.Join(" ", Paragraphs.Select(p => p.GetText()).Where(t => !string.IsNullOrEmpty(t)));
		}
	}
}
