// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aspose.Words.Tables;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	public class Body : CompositeNode
	{
		private readonly Section section;

		internal Body(Section section)
			: base(section.Document, ((Document)section.Document).WordBody)
		{
			this.section = section;
		}

		public override NodeType NodeType
		{
			get { return NodeType.Body; }
		}

		public override CompositeNode ParentNode
		{
			get { return section; }
		}

		internal override IEnumerable<Node> Children
		{
			get { return section.Elements().Select(e => Document.Wrap(e)).Where(n => n != null).ToList(); }
		}

		public Paragraph LastParagraph
		{
			get { return Children.OfType<Paragraph>().LastOrDefault(); }
		}

		public IEnumerable Tables
		{
			get { return Children.OfType<Table>().ToList(); }
		}

		// At the end of the section: before the paragraph that ends it (it carries the section's properties), or before the
		// body's own section properties for the last section.
		public override Node AppendChild(Node newChild)
		{
			Adopt(newChild);
			List<OpenXmlElement> elements = section.Elements();
			OpenXmlElement last = elements.LastOrDefault();
			if (last != null && Section.EndsSection(last))
			{
				last.InsertBeforeSelf(newChild.Element);
			}
			else if (section.Properties.Parent == Element)
			{
				section.Properties.InsertBeforeSelf(newChild.Element);
			}
			else
			{
				Element.AppendChild(newChild.Element);
			}
			return newChild;
		}

		public override void Remove()
		{
			RemoveAllChildren();
		}
	}
}
