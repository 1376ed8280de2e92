// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aspose.Words
{
	public class RunCollection : IEnumerable
	{
		private readonly Paragraph paragraph;

		internal RunCollection(Paragraph paragraph)
		{
			this.paragraph = paragraph;
		}

		private List<Run> Runs
		{
			get { return paragraph.Descendants().OfType<Run>().ToList(); }
		}

		public void Add(Run run)
		{
			paragraph.AppendChild(run);
		}

		public IEnumerator GetEnumerator()
		{
			return Runs.GetEnumerator();
		}
	}
}
