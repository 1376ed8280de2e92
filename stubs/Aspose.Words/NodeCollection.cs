// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aspose.Words
{
	// The nodes found when it was made; removing from it removes the node from the document.
	public class NodeCollection : IEnumerable
	{
		/// <summary>
		/// This is a fixed list with no indexer, unlike Aspose's NodeCollection, which is live and
		/// takes an index.
		/// </summary>
		private readonly List<Node> nodes;

		internal NodeCollection(IEnumerable<Node> nodes)
		{
			this.nodes = nodes.ToList();
		}

		public int Count
		{
			get { return nodes.Count; }
		}

		public void RemoveAt(int index)
		{
			nodes[index].Remove();
			nodes.RemoveAt(index);
		}

		public void Clear()
		{
			foreach (Node node in nodes)
			{
				node.Remove();
			}
			nodes.Clear();
		}

		public IEnumerator GetEnumerator()
		{
			return nodes.ToList().GetEnumerator();
		}
	}
}
