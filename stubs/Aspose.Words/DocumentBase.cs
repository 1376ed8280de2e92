// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Runtime.CompilerServices;
using Aspose.Words.Tables;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	public abstract class DocumentBase : CompositeNode
	{
		private readonly ConditionalWeakTable<OpenXmlElement, Node> nodes = new ConditionalWeakTable<OpenXmlElement, Node>();

		internal DocumentBase()
			: base(null, null)
		{
			Document = this;
		}

		// The node of an element of this document (one node per element), or null for an element that is no node
		// (properties, text, a content control's content box).
		internal Node Wrap(OpenXmlElement element)
		{
			if (element == null)
			{
				return null;
			}
			Node node;
			if (nodes.TryGetValue(element, out node))
			{
				return node;
			}
			node = Create(element);
			if (node != null)
			{
				nodes.Add(element, node);
			}
			return node;
		}

		internal void Remember(Node node)
		{
			Node known;
			if (!nodes.TryGetValue(node.Element, out known))
			{
				nodes.Add(node.Element, node);
			}
		}

		private Node Create(OpenXmlElement element)
		{
			if (element is W.Paragraph)
			{
				return new Paragraph(this, (W.Paragraph)element);
			}
			if (element is W.Run)
			{
				return new Run(this, (W.Run)element);
			}
			if (element is W.Table)
			{
				return new Table(this, (W.Table)element);
			}
			if (element is W.TableRow)
			{
				return new Row(this, (W.TableRow)element);
			}
			if (element is W.TableCell)
			{
				return new Cell(this, (W.TableCell)element);
			}
			if (element is W.BookmarkStart)
			{
				return new BookmarkStart(this, (W.BookmarkStart)element);
			}
			if (element is W.BookmarkEnd)
			{
				return new BookmarkEnd(this, (W.BookmarkEnd)element);
			}
			if (element is W.FieldChar && ((W.FieldChar)element).FieldCharType != null && ((W.FieldChar)element).FieldCharType.Value == W.FieldCharValues.Begin)
			{
				return new FieldStart(this, element);
			}
			if (element is W.Hyperlink || element is W.SimpleField || element is W.InsertedRun || element is W.CustomXmlRun || element is W.SdtRun)
			{
				return new InlineGroup(this, element);
			}
			if (element is W.SdtBlock || element is W.CustomXmlBlock)
			{
				return new BlockGroup(this, element);
			}
			if (element is W.SectionProperties && this is Document)
			{
				return new Section((Document)this, (W.SectionProperties)element);
			}
			return null;
		}
	}
}
