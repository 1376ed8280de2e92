// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Linq;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	public class Bookmark
	{
		private readonly DocumentBase document;
		private readonly W.BookmarkStart start;

		internal Bookmark(DocumentBase document, W.BookmarkStart start)
		{
			this.document = document;
			this.start = start;
		}

		/// <summary>
		/// Read-only here; Aspose also lets the name be set.
		/// </summary>
		public string Name
		{
			get { return start.Name; }
		}

		public BookmarkStart BookmarkStart
		{
			get { return (BookmarkStart)document.Wrap(start); }
		}

		public BookmarkEnd BookmarkEnd
		{
			get
			{
				W.BookmarkEnd end = Root().Descendants<W.BookmarkEnd>().FirstOrDefault(e => e.Id != null && start.Id != null && e.Id.Value == start.Id.Value);
				return end == null ? null : (BookmarkEnd)document.Wrap(end);
			}
		}

		// Removes the bookmark; its content stays.
		public void Remove()
		{
			BookmarkEnd end = BookmarkEnd;
			if (end != null)
			{
				end.Remove();
			}
			start.Remove();
		}

		private DocumentFormat.OpenXml.OpenXmlElement Root()
		{
			DocumentFormat.OpenXml.OpenXmlElement root = start;
			while (root.Parent != null)
			{
				root = root.Parent;
			}
			return root;
		}
	}
}
