// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
using System.Collections;
using System.Collections.Generic;

namespace Aspose.Pdf
{
	// Pages are counted from 1, as in Aspose.
	public sealed class PageCollection : IEnumerable<Page>
	{
		private readonly List<Page> pages = new List<Page>();

		public int Count
		{
			get { return pages.Count; }
		}

		public Page this[int index]
		{
			get { return pages[index - 1]; }
		}

		public Page Add()
		{
			Page page = new Page();
			pages.Add(page);
			return page;
		}

		public IEnumerator<Page> GetEnumerator()
		{
			return pages.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
