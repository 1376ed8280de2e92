// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	// A block content control or custom XML block: its paragraphs and tables are its children.
	internal class BlockGroup : CompositeNode
	{
		public BlockGroup(DocumentBase document, OpenXmlElement element)
			: base(document, element)
		{
		}

		public override NodeType NodeType
		{
			get { return NodeType.Any; }
		}

		internal override IEnumerable<Node> Children
		{
			get
			{
				IEnumerable<OpenXmlElement> elements = Element is W.SdtBlock
					? Element.Elements<W.SdtContentBlock>().SelectMany(c => c.ChildElements)
					: Element.ChildElements;
				return elements.Select(e => Document.Wrap(e)).Where(n => n != null).ToList();
			}
		}
	}
}
