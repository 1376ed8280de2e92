// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Linq;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	// Copies nodes of one document for another. Between two documents, what points at parts of the source package (hyperlink
	// relationships, pictures) is left out: the text of a hyperlink stays, pictures do not.
	public class NodeImporter
	{
		private readonly DocumentBase source;
		private readonly DocumentBase destination;

		public NodeImporter(DocumentBase srcDoc, DocumentBase dstDoc, ImportFormatMode importFormatMode)
		{
			source = srcDoc;
			destination = dstDoc;
		}

		public Node ImportNode(Node srcNode, bool isImportChildren)
		{
			OpenXmlElement copy = srcNode.Element.CloneNode(isImportChildren);
			if (source != destination)
			{
				foreach (W.Hyperlink link in copy.Descendants<W.Hyperlink>().Where(h => h.Id != null).ToList())
				{
					foreach (OpenXmlElement child in link.ChildElements.ToList())
					{
						child.Remove();
						link.InsertBeforeSelf(child);
					}
					link.Remove();
				}
				foreach (OpenXmlElement picture in copy.Descendants<W.Drawing>().Cast<OpenXmlElement>().Concat(copy.Descendants<W.Picture>()).ToList())
				{
					picture.Remove();
				}
			}
			return destination.Wrap(copy);
		}
	}
}
