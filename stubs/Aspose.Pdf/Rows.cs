// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
using System.Collections;
using System.Collections.Generic;

namespace Aspose.Pdf
{
	public sealed class Rows : IEnumerable<Row>
	{
		private readonly List<Row> items = new List<Row>();

		public void Add(Row row)
		{
			items.Add(row);
		}

		public Row Add()
		{
			Row row = new Row();
			items.Add(row);
			return row;
		}

		public IEnumerator<Row> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
