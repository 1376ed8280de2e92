// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
using System.Collections;
using System.Collections.Generic;

namespace Aspose.Pdf
{
	// Cells of a row; the indexer counts from 0, as the callers do.
	public sealed class Cells : IEnumerable<Cell>
	{
		private readonly List<Cell> items = new List<Cell>();

		public int Count
		{
			get { return items.Count; }
		}

		public Cell this[int index]
		{
			get { return items[index]; }
		}

		public void Add(Cell cell)
		{
			items.Add(cell);
		}

		public IEnumerator<Cell> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
