// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
using System.Linq;

namespace Aspose.Pdf
{
	public class Row
	{
		public Row()
		{
			Cells = new Cells();
		}

		public Cells Cells { get; private set; }

		public bool IsRowBroken { set { } }

		public VerticalAlignment VerticalAlignment { set { } }

		public BorderInfo Border { set { } }

		public Color BackgroundColor { set { } }

		internal string GetText()
		{
			return string.Join(" | ", Cells.Select(c => c.GetText()));
		}
	}
}
