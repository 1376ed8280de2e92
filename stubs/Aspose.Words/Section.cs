// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	// A section of the document: the body's elements up to the paragraph that carries its section properties (or, for the last
	// section, up to the end of the body).
	public class Section : CompositeNode
	{
		private Body body;

		internal Section(Document document, W.SectionProperties properties)
			: base(document, properties)
		{
		}

		public override NodeType NodeType
		{
			get { return NodeType.Section; }
		}

		internal W.SectionProperties Properties
		{
			get { return (W.SectionProperties)Element; }
		}

		public Body Body
		{
			get { return body ?? (body = new Body(this)); }
		}

		public PageSetup PageSetup
		{
			get { return new PageSetup(Properties); }
		}

		public override CompositeNode ParentNode
		{
			get { return (Document)Document; }
		}

		public override Node NextSibling
		{
			get
			{
				List<Section> sections = ((Document)Document).SectionList();
				int index = sections.IndexOf(this);
				return index >= 0 && index + 1 < sections.Count ? sections[index + 1] : null;
			}
		}

		internal override IEnumerable<Node> Children
		{
			get { return new Node[] { Body }; }
		}

		// The body's elements that belong to this section.
		internal List<OpenXmlElement> Elements()
		{
			W.Body wordBody = ((Document)Document).WordBody;
			List<OpenXmlElement> result = new List<OpenXmlElement>();
			foreach (OpenXmlElement element in wordBody.ChildElements)
			{
				if (element is W.SectionProperties)
				{
					continue;
				}
				result.Add(element);
				if (EndsSection(element))
				{
					if (element.Descendants<W.SectionProperties>().First() == Properties)
					{
						return result;
					}
					result.Clear();
				}
			}
			return Properties.Parent == wordBody ? result : new List<OpenXmlElement>();
		}

		internal static bool EndsSection(OpenXmlElement element)
		{
			W.Paragraph paragraph = element as W.Paragraph;
			return paragraph != null && paragraph.ParagraphProperties != null && paragraph.ParagraphProperties.SectionProperties != null;
		}

		public override void Remove()
		{
			foreach (OpenXmlElement element in Elements())
			{
				element.Remove();
			}
		}

		public override string GetText()
		{
			string text = Body.GetText();
			return text.EndsWith("\f") ? text : text + "\f";
		}
	}
}
