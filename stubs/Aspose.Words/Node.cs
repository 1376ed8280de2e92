// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	public abstract class Node
	{
		internal Node(DocumentBase document, OpenXmlElement element)
		{
			Document = document;
			Element = element;
		}

		internal OpenXmlElement Element { get; private set; }

		public DocumentBase Document { get; internal set; }

		public abstract NodeType NodeType { get; }

		public virtual CompositeNode ParentNode
		{
			get
			{
				OpenXmlElement parent = Element == null ? null : Element.Parent;
				while (parent != null)
				{
					if (parent is W.Body)
					{
						return ((Document)Document).SectionOf(Element).Body;
					}
					Node node = Document.Wrap(parent);
					if (node is CompositeNode)
					{
						return (CompositeNode)node;
					}
					parent = parent.Parent;
				}
				return null;
			}
		}

		// The next sibling that is a node (formatting elements are skipped), within the same section for the body's children.
		public virtual Node NextSibling
		{
			get
			{
				for (OpenXmlElement next = Element.NextSibling(); next != null; next = next.NextSibling())
				{
					if (next is W.SectionProperties)
					{
						return null;
					}
					Node node = Document.Wrap(next);
					if (node != null)
					{
						if (Element.Parent is W.Body && Section.EndsSection(Element))
						{
							return null;
						}
						return node;
					}
				}
				return null;
			}
		}

		public Range Range
		{
			get { return new Range(this); }
		}

		// The text as Aspose gives it: "\r" ends a paragraph, "\a" a cell and a row, "\f" a section.
		public abstract string GetText();

		public virtual Node Clone(bool isCloneChildren)
		{
			OpenXmlElement copy = isCloneChildren ? Element.CloneNode(true) : Element.CloneNode(false);
			return Document.Wrap(copy);
		}

		public virtual void Remove()
		{
			if (Element != null && Element.Parent != null)
			{
				Element.Remove();
			}
		}

		public override string ToString()
		{
			return GetType().Name;
		}
	}
}
