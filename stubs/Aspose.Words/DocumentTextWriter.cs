// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Collections.Generic;
using System.Text;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	// The document as plain text: one line ("\r\n") a paragraph, line breaks as new lines, each table cell's paragraphs as lines.
	internal static class DocumentTextWriter
	{
		public static string ToText(Document document)
		{
			StringBuilder text = new StringBuilder();
			foreach (string line in Lines(document))
			{
				text.Append(line).Append("\r\n");
			}
			return text.ToString();
		}

		public static List<string> Lines(Document document)
		{
			List<string> lines = new List<string>();
			foreach (W.Paragraph paragraph in document.WordBody.Descendants<W.Paragraph>())
			{
				StringBuilder line = new StringBuilder();
				foreach (W.Run run in paragraph.Descendants<W.Run>())
				{
					if (FirstParagraph(run) != paragraph || Deleted(run))
					{
						continue;
					}
					line.Append(Run.TextOf(run));
				}
				lines.AddRange(line.ToString().Replace("\f", "").Split('\v'));
			}
			return lines;
		}

		private static W.Paragraph FirstParagraph(OpenXmlElement element)
		{
			for (OpenXmlElement parent = element.Parent; parent != null; parent = parent.Parent)
			{
				if (parent is W.Paragraph)
				{
					return (W.Paragraph)parent;
				}
			}
			return null;
		}

		private static bool Deleted(OpenXmlElement element)
		{
			for (OpenXmlElement parent = element.Parent; parent != null; parent = parent.Parent)
			{
				if (parent is W.DeletedRun)
				{
					return true;
				}
			}
			return false;
		}
	}
}
