// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
using System.Collections;
using System.Collections.Generic;

namespace Aspose.Pdf
{
	public sealed class Paragraphs : IEnumerable<BaseParagraph>
	{
		private readonly List<BaseParagraph> items = new List<BaseParagraph>();

		public void Add(BaseParagraph paragraph)
		{
			items.Add(paragraph);
		}

		public IEnumerator<BaseParagraph> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
