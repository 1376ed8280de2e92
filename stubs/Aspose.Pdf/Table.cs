// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
using System;
using System.Linq;

namespace Aspose.Pdf
{
	public class Table : BaseParagraph
	{
		public Table()
		{
			Rows = new Rows();
		}

		public Rows Rows { get; private set; }

		public BorderInfo DefaultCellBorder { set { } }

		public int RepeatingRowsCount { set { } }

		// Widths in points, separated by spaces.
		public string ColumnWidths { get; set; }

		internal override string GetText()
		{
			return string.Join(Environment.NewLine, Rows.Select(r => r.GetText()));
		}
	}
}
