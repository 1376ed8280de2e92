// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	public class Paragraph : CompositeNode
	{
		internal Paragraph(DocumentBase document, W.Paragraph element)
			: base(document, element)
		{
		}

		public Paragraph(DocumentBase doc)
			: this(doc, new W.Paragraph())
		{
			doc.Remember(this);
		}

		public override NodeType NodeType
		{
			get { return NodeType.Paragraph; }
		}

		internal W.Paragraph ParagraphElement
		{
			get { return (W.Paragraph)Element; }
		}

		public RunCollection Runs
		{
			get { return new RunCollection(this); }
		}

		public ParagraphFormat ParagraphFormat
		{
			get { return new ParagraphFormat(this); }
		}

		public bool IsEndOfSection
		{
			get { return Section.EndsSection(Element); }
		}

		internal W.ParagraphProperties Properties(bool create)
		{
			W.ParagraphProperties properties = ParagraphElement.ParagraphProperties;
			if (properties == null && create)
			{
				properties = ParagraphElement.PrependChild(new W.ParagraphProperties());
			}
			return properties;
		}

		public override string GetText()
		{
			return base.GetText() + (IsEndOfSection ? "\f" : "\r");
		}
	}
}
