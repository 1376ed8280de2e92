// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aspose.Words.Tables
{
	public class CellCollection : IEnumerable
	{
		private readonly Row row;

		internal CellCollection(Row row)
		{
			this.row = row;
		}

		private List<Cell> Cells
		{
			get { return row.ChildNodes.Cast<Node>().OfType<Cell>().ToList(); }
		}

		public int Count
		{
			get { return Cells.Count; }
		}

		public Cell this[int index]
		{
			get { return Cells[index]; }
		}

		public IEnumerator GetEnumerator()
		{
			return Cells.GetEnumerator();
		}
	}
}
