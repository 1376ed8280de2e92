// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Aspose.Words.Saving;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;

namespace Aspose.Words
{
	// The document as HTML: paragraphs, runs with their format, line breaks, links, tables and pictures (as data URIs, or through
	// the options' image saving callback).
	internal class HtmlWriter
	{
		private readonly Document document;
		private readonly HtmlSaveOptions options;
		private readonly StringBuilder html = new StringBuilder();
		private int images;

		private HtmlWriter(Document document, HtmlSaveOptions options)
		{
			this.document = document;
			this.options = options;
		}

		public static string ToHtml(Document document, HtmlSaveOptions options)
		{
			HtmlWriter writer = new HtmlWriter(document, options);
			string charset = options.Encoding != null ? options.Encoding.WebName : "utf-8";
			writer.html.Append("<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=").Append(charset).Append("\" /></head><body>");
			writer.Blocks(document.WordBody);
			writer.html.Append("</body></html>");
			return writer.html.ToString();
		}

		private void Blocks(OpenXmlElement container)
		{
			foreach (OpenXmlElement element in container.ChildElements)
			{
				if (element is W.Paragraph)
				{
					Paragraph((W.Paragraph)element);
				}
				else if (element is W.Table)
				{
					Table((W.Table)element);
				}
				else if (element is W.SdtBlock)
				{
					foreach (W.SdtContentBlock content in element.Elements<W.SdtContentBlock>())
					{
						Blocks(content);
					}
				}
				else if (element is W.CustomXmlBlock)
				{
					Blocks(element);
				}
			}
		}

		private void Paragraph(W.Paragraph paragraph)
		{
			W.ParagraphProperties properties = paragraph.ParagraphProperties;
			bool rtl = properties != null && properties.BiDi != null && (properties.BiDi.Val == null || properties.BiDi.Val.Value);
			string align = null;
			if (properties != null && properties.Justification != null && properties.Justification.Val != null)
			{
				W.JustificationValues value = properties.Justification.Val.Value;
				align = value == W.JustificationValues.Center ? "center" : value == W.JustificationValues.Right || value == W.JustificationValues.End ? "right" : value == W.JustificationValues.Both ? "justify" : null;
			}
			html.Append("<p");
			if (rtl)
			{
				html.Append(" dir=\"rtl\"");
				if (options.ExportLanguageInformation)
				{
					W.Languages languages = paragraph.Descendants<W.Languages>().FirstOrDefault(l => l.Bidi != null);
					html.Append(" lang=\"").Append(languages != null ? languages.Bidi.Value : "he-IL").Append('"');
				}
			}
			// Every paragraph gets zero margins and carries only its alignment as style.
			// Aspose.Words also exports the paragraph's spacing and indents.
			html.Append(" style=\"margin:0").Append(align != null ? ";text-align:" + align : "").Append("\">");
			int length = html.Length;
			Inlines(paragraph);
			if (html.Length == length)
			{
				html.Append("&#160;");
			}
			html.Append("</p>");
		}

		private void Inlines(OpenXmlElement container)
		{
			foreach (OpenXmlElement element in container.ChildElements)
			{
				if (element is W.Run)
				{
					Run((W.Run)element);
				}
				else if (element is W.Hyperlink)
				{
					W.Hyperlink link = (W.Hyperlink)element;
					string href = link.Anchor != null ? "#" + link.Anchor.Value : null;
					if (link.Id != null)
					{
						HyperlinkRelationship relationship = document.Package.MainDocumentPart.HyperlinkRelationships.FirstOrDefault(r => r.Id == link.Id.Value);
						href = relationship != null ? relationship.Uri.ToString() : href;
					}
					html.Append("<a href=\"").Append(WebUtility.HtmlEncode(href ?? "")).Append("\">");
					Inlines(element);
					html.Append("</a>");
				}
				else if (element is W.SdtRun)
				{
					foreach (W.SdtContentRun content in element.Elements<W.SdtContentRun>())
					{
						Inlines(content);
					}
				}
				else if (element is W.SimpleField || element is W.InsertedRun || element is W.CustomXmlRun)
				{
					Inlines(element);
				}
			}
		}

		private void Run(W.Run run)
		{
			Font font = new Font(create => run.RunProperties);
			StringBuilder style = new StringBuilder();
			if (run.RunProperties != null)
			{
				if (font.Bold || font.BoldBi) style.Append("font-weight:bold;");
				if (font.Italic || font.ItalicBi) style.Append("font-style:italic;");
				if (font.Underline != Underline.None) style.Append("text-decoration:underline;");
				if (!font.Color.IsEmpty) style.Append("color:#").Append(Font.Hex(font.Color)).Append(';');
				if (run.RunProperties.FontSize != null) style.Append("font-size:").Append(font.Size.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("pt;");
				if (run.RunProperties.RunFonts != null && run.RunProperties.RunFonts.Ascii != null) style.Append("font-family:'").Append(WebUtility.HtmlEncode(font.Name)).Append("';");
			}
			StringBuilder content = new StringBuilder();
			foreach (OpenXmlElement child in run.ChildElements)
			{
				if (child is W.Text)
				{
					content.Append(WebUtility.HtmlEncode(child.InnerText));
				}
				else if (child is W.TabChar)
				{
					content.Append("&#160;&#160;&#160;&#160;");
				}
				else if (child is W.Break || child is W.CarriageReturn)
				{
					content.Append("<br />");
				}
				else if (child is W.Drawing)
				{
					content.Append(Image(child));
				}
			}
			if (content.Length == 0)
			{
				return;
			}
			if (style.Length > 0)
			{
				html.Append("<span style=\"").Append(style).Append("\">").Append(content).Append("</span>");
			}
			else
			{
				html.Append(content);
			}
		}

		private string Image(OpenXmlElement drawing)
		{
			A.Blip blip = drawing.Descendants<A.Blip>().FirstOrDefault();
			if (blip == null || blip.Embed == null)
			{
				return "";
			}
			ImagePart part = document.Package.MainDocumentPart.GetPartById(blip.Embed.Value) as ImagePart;
			if (part == null)
			{
				return "";
			}
			byte[] bytes;
			using (Stream stream = part.GetStream())
			using (MemoryStream copy = new MemoryStream())
			{
				stream.CopyTo(copy);
				bytes = copy.ToArray();
			}
			string extension = Path.GetExtension(part.Uri.OriginalString).TrimStart('.').ToLowerInvariant();
			string src;
			// When no image saving callback is set, pictures go into the page as data URIs even
			// though ExportImagesAsBase64 is false. Aspose.Words would then write them as separate
			// image files instead.
			if (!options.ExportImagesAsBase64 && options.ImageSavingCallback != null)
			{
				ImageSavingArgs args = new ImageSavingArgs("image" + (++images).ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + extension);
				options.ImageSavingCallback.ImageSaving(args);
				if (args.ImageStream != null)
				{
					args.ImageStream.Write(bytes, 0, bytes.Length);
					if (!args.KeepImageStreamOpen)
					{
						args.ImageStream.Dispose();
					}
				}
				src = args.ImageFileName;
			}
			else
			{
				src = "data:" + part.ContentType + ";base64," + Convert.ToBase64String(bytes);
			}
			return "<img src=\"" + WebUtility.HtmlEncode(src) + "\" />";
		}

		private void Table(W.Table table)
		{
			// Every table gets a fixed border="1" attribute whatever borders it has. Aspose.Words
			// exports the table's own borders as CSS instead.
			html.Append("<table border=\"1\" style=\"border-collapse:collapse\">");
			foreach (W.TableRow row in table.Elements<W.TableRow>())
			{
				html.Append("<tr>");
				foreach (W.TableCell cell in row.Elements<W.TableCell>())
				{
					W.GridSpan span = cell.TableCellProperties != null ? cell.TableCellProperties.GridSpan : null;
					html.Append(span != null && span.Val != null && span.Val.Value > 1 ? "<td colspan=\"" + span.Val.Value + "\">" : "<td>");
					Blocks(cell);
					html.Append("</td>");
				}
				html.Append("</tr>");
			}
			html.Append("</table>");
		}
	}
}
