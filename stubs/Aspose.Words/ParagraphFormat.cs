// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Linq;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	// The paragraph properties of a paragraph.
	public class ParagraphFormat
	{
		private readonly Paragraph paragraph;

		internal ParagraphFormat(Paragraph paragraph)
		{
			this.paragraph = paragraph;
		}

		public bool Bidi
		{
			get
			{
				W.ParagraphProperties properties = paragraph.Properties(false);
				return properties != null && properties.BiDi != null && (properties.BiDi.Val == null || properties.BiDi.Val.Value);
			}
			set { paragraph.Properties(true).BiDi = value ? new W.BiDi() : null; }
		}

		public ParagraphAlignment Alignment
		{
			get
			{
				W.ParagraphProperties properties = paragraph.Properties(false);
				if (properties == null || properties.Justification == null || properties.Justification.Val == null)
				{
					return ParagraphAlignment.Left;
				}
				W.JustificationValues value = properties.Justification.Val.Value;
				if (value == W.JustificationValues.Center)
				{
					return ParagraphAlignment.Center;
				}
				if (value == W.JustificationValues.Right || value == W.JustificationValues.End)
				{
					return ParagraphAlignment.Right;
				}
				if (value == W.JustificationValues.Both)
				{
					return ParagraphAlignment.Justify;
				}
				return ParagraphAlignment.Left;
			}
			set
			{
				W.JustificationValues justification = value == ParagraphAlignment.Center ? W.JustificationValues.Center
					: value == ParagraphAlignment.Right ? W.JustificationValues.Right
					: value == ParagraphAlignment.Justify ? W.JustificationValues.Both : W.JustificationValues.Left;
				paragraph.Properties(true).Justification = new W.Justification { Val = justification };
			}
		}

		// The paragraph's style ("Normal" when it names none).
		public Style Style
		{
			get
			{
				W.ParagraphProperties properties = paragraph.Properties(false);
				string id = properties != null && properties.ParagraphStyleId != null ? properties.ParagraphStyleId.Val.Value : null;
				return ((Document)paragraph.Document).GetStyle(id);
			}
		}

		// Back to the default format; the paragraph's section properties stay.
		public void ClearFormatting()
		{
			W.ParagraphProperties properties = paragraph.Properties(false);
			if (properties == null)
			{
				return;
			}
			foreach (DocumentFormat.OpenXml.OpenXmlElement child in properties.ChildElements.Where(c => !(c is W.SectionProperties)).ToList())
			{
				child.Remove();
			}
		}
	}
}
