// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	public class BookmarkCollection : IEnumerable
	{
		private readonly List<Bookmark> bookmarks;

		internal BookmarkCollection(DocumentBase document, IEnumerable<W.BookmarkStart> starts)
		{
			bookmarks = starts.Select(s => new Bookmark(document, s)).ToList();
		}

		public int Count
		{
			get { return bookmarks.Count; }
		}

		/// <summary>
		/// Only a position is taken here; Aspose's collection also looks a bookmark up by name.
		/// </summary>
		public Bookmark this[int index]
		{
			get { return bookmarks[index]; }
		}

		public IEnumerator GetEnumerator()
		{
			return bookmarks.GetEnumerator();
		}
	}
}
