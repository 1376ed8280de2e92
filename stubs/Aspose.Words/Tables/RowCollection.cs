// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aspose.Words.Tables
{
	public class RowCollection : IEnumerable
	{
		private readonly Table table;

		internal RowCollection(Table table)
		{
			this.table = table;
		}

		private List<Row> Rows
		{
			get { return table.ChildNodes.Cast<Node>().OfType<Row>().ToList(); }
		}

		public int Count
		{
			get { return Rows.Count; }
		}

		public Row this[int index]
		{
			get { return Rows[index]; }
		}

		public void RemoveAt(int index)
		{
			Rows[index].Remove();
		}

		public IEnumerator GetEnumerator()
		{
			return Rows.GetEnumerator();
		}
	}
}
