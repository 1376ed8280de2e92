// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Linq;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words.Tables
{
	public class Cell : CompositeNode
	{
		internal Cell(DocumentBase document, W.TableCell element)
			: base(document, element)
		{
		}

		public override NodeType NodeType
		{
			get { return NodeType.Cell; }
		}

		public Paragraph FirstParagraph
		{
			get { return Children.OfType<Paragraph>().FirstOrDefault(); }
		}

		public CellFormat CellFormat
		{
			get { return new CellFormat((W.TableCell)Element); }
		}

		// A cell must end with a paragraph: adds an empty one if it has none.
		public void EnsureMinimum()
		{
			if (!Element.Elements<W.Paragraph>().Any())
			{
				Element.AppendChild(new W.Paragraph());
			}
		}

		public override string GetText()
		{
			string text = base.GetText();
			return (text.EndsWith("\r") ? text.Substring(0, text.Length - 1) : text) + "\a";
		}
	}
}
