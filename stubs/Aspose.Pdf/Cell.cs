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
		}

		public Paragraphs Paragraphs { get; private set; }

		public MarginInfo Margin { set { } }

		public HorizontalAlignment Alignment { set { } }

		public Color BackgroundColor { set { } }

		public BorderInfo Border { get; set; }

		public int ColSpan { set { } }

		internal string GetText()
		{
			return string.Join(" ", Paragraphs.Select(p => p.GetText()).Where(t => !string.IsNullOrEmpty(t)));
		}
	}
}
