// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	public class Style
	{
		private readonly W.Style style;

		internal Style(W.Style style)
		{
			this.style = style;
		}

		// The style's character format (an empty one for a document without styles).
		public Font Font
		{
			get
			{
				if (style == null)
				{
					W.StyleRunProperties detached = new W.StyleRunProperties();
					return new Font(create => detached);
				}
				return new Font(create => style.StyleRunProperties ?? (create ? (OpenXmlCompositeElement)style.AppendChild(new W.StyleRunProperties()) : null));
			}
		}
	}
}
