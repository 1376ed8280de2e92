// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Aspose.Words.Saving;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
	public class Document : DocumentBase
	{
		private MemoryStream packageStream;
		private WordprocessingDocument word;

		// An empty document: one section (Letter, 1 inch margins) with one empty paragraph.
		public Document()
		{
			CreateEmpty();
		}

		public Document(string fileName)
			: this(File.OpenRead(fileName), null, true)
		{
		}

		public Document(Stream stream)
			: this(stream, null, false)
		{
		}

		public Document(Stream stream, LoadOptions loadOptions)
			: this(stream, loadOptions, false)
		{
		}

		private Document(Stream stream, LoadOptions loadOptions, bool closeStream)
		{
			try
			{
				MemoryStream copy = new MemoryStream();
				stream.CopyTo(copy);
				byte[] bytes = copy.ToArray();
				// Only DOCX, binary .doc, HTML and plain text are told apart here, so a file in
				// another format that Aspose.Words reads, such as RTF or ODT, is either taken as
				// plain text or opened as DOCX.
				LoadFormat format = loadOptions != null && loadOptions.LoadFormat != LoadFormat.Auto ? loadOptions.LoadFormat : FileFormatUtil.Detect(bytes);
				switch (format)
				{
					case LoadFormat.Docx:
						Open(bytes);
						break;
					case LoadFormat.Html:
						CreateEmpty();
						Encoding encoding = loadOptions != null && loadOptions.Encoding != null ? loadOptions.Encoding : Encoding.UTF8;
						new DocumentBuilder(this).InsertHtml(encoding.GetString(bytes));
						RemoveTrailingEmptyParagraph();
						break;
					case LoadFormat.Text:
						CreateEmpty();
						new DocumentBuilder(this).Write(Encoding.UTF8.GetString(bytes).Replace("\r\n", "\n").Replace("\n", "\r"));
						break;
					default:
						// Aspose.Words loads binary .doc files, but this stub throws for them.
						throw new NotSupportedException("Binary Word (.doc) documents cannot be read: Aspose.Words is not available.");
				}
			}
			finally
			{
				if (closeStream)
				{
					stream.Dispose();
				}
			}
		}

		public override NodeType NodeType
		{
			get { return NodeType.Document; }
		}

		internal WordprocessingDocument Package
		{
			get { return word; }
		}

		internal W.Body WordBody
		{
			get { return word.MainDocumentPart.Document.Body; }
		}

		public NodeCollection Sections
		{
			get { return new NodeCollection(SectionList()); }
		}

		public Section FirstSection
		{
			get { return SectionList().First(); }
		}

		public Section LastSection
		{
			get { return SectionList().Last(); }
		}

		// Counted from the section and page breaks; the stand-in does not lay the pages out.
		public int PageCount
		{
			get
			{
				// Each section counts as one page, and each page break or last-rendered break adds
				// one more, so a continuous section break also adds a page here, which
				// Aspose.Words' layout would not.
				int breaks = WordBody.Descendants<W.Break>().Count(b => b.Type != null && b.Type.Value == W.BreakValues.Page)
					+ WordBody.Descendants<W.LastRenderedPageBreak>().Count();
				return SectionList().Count + breaks;
			}
		}

		public VariableCollection Variables
		{
			get { return new VariableCollection(word.MainDocumentPart); }
		}

		internal override IEnumerable<Node> Children
		{
			get { return SectionList().Cast<Node>().ToList(); }
		}

		public override CompositeNode ParentNode
		{
			get { return null; }
		}

		// The sections' text, then the headers' and footers'.
		public override string GetText()
		{
			StringBuilder text = new StringBuilder(string.Concat(SectionList().Select(s => s.GetText())));
			foreach (OpenXmlCompositeElement root in HeaderFooterRoots())
			{
				foreach (W.Paragraph paragraph in root.Descendants<W.Paragraph>())
				{
					text.Append(((Paragraph)Wrap(paragraph)).GetText());
				}
			}
			return text.ToString();
		}

		public void Save(string fileName, SaveFormat saveFormat)
		{
			using (FileStream stream = File.Create(fileName))
			{
				Save(stream, saveFormat);
			}
		}

		public void Save(Stream stream, SaveFormat saveFormat)
		{
			switch (saveFormat)
			{
				// SaveFormat.Doc writes the same DOCX package as Docx here, whereas Aspose.Words
				// writes a binary Word 97-2003 file.
				case SaveFormat.Doc:
				case SaveFormat.Docx:
					byte[] bytes = ToBytes();
					stream.Write(bytes, 0, bytes.Length);
					break;
				case SaveFormat.Text:
					WriteText(stream, DocumentTextWriter.ToText(this));
					break;
				case SaveFormat.Html:
					Save(stream, new HtmlSaveOptions(SaveFormat.Html));
					break;
				case SaveFormat.Pdf:
					// The document's text on sheets of the first section's page size and margins, without layout.
					PlainPdfWriter writer = new PlainPdfWriter();
					PageSetup page = FirstSection.PageSetup;
					writer.Add(page.PageWidth, page.PageHeight, page.LeftMargin, page.TopMargin, page.RightMargin, page.BottomMargin, 0, DocumentTextWriter.Lines(this));
					writer.Save(stream);
					break;
				// Only the first section's page size is used here, to size a placeholder picture,
				// whereas Aspose.Words renders the page content itself.
				case SaveFormat.Jpeg:
				case SaveFormat.Tiff:
					PageSetup setup = FirstSection.PageSetup;
					System.Drawing.Imaging.ImageFormat imageFormat = saveFormat == SaveFormat.Jpeg ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Tiff;
					PlaceholderImage.Write(stream, (int)ConvertUtil.PointToPixel(setup.PageWidth), (int)ConvertUtil.PointToPixel(setup.PageHeight), imageFormat);
					break;
				// Any other SaveFormat throws here, while Aspose.Words can write many more
				// formats.
				default:
					throw new NotSupportedException("Documents cannot be saved as " + saveFormat + " by this stand-in.");
			}
		}

		public void Save(Stream stream, SaveOptions saveOptions)
		{
			HtmlSaveOptions html = saveOptions as HtmlSaveOptions;
			if (html != null)
			{
				WriteText(stream, HtmlWriter.ToHtml(this, html), html.Encoding ?? new UTF8Encoding(false));
				return;
			}
			// For options other than HtmlSaveOptions, only the SaveFormat is used and every other
			// setting is ignored, unlike in Aspose.Words.
			Save(stream, saveOptions.SaveFormat);
		}

		internal List<Section> SectionList()
		{
			W.Body body = WordBody;
			if (body.GetFirstChild<W.SectionProperties>() == null)
			{
				body.AppendChild(new W.SectionProperties());
			}
			List<Section> sections = new List<Section>();
			foreach (OpenXmlElement element in body.ChildElements)
			{
				if (Section.EndsSection(element))
				{
					sections.Add((Section)Wrap(((W.Paragraph)element).ParagraphProperties.SectionProperties));
				}
			}
			sections.Add((Section)Wrap(body.GetFirstChild<W.SectionProperties>()));
			return sections;
		}

		// The roots of the headers and footers, whose text, bookmarks and placeholders belong to the document's range too.
		internal List<OpenXmlCompositeElement> HeaderFooterRoots()
		{
			MainDocumentPart main = word.MainDocumentPart;
			List<OpenXmlCompositeElement> roots = new List<OpenXmlCompositeElement>();
			roots.AddRange(main.HeaderParts.Where(h => h.Header != null).Select(h => (OpenXmlCompositeElement)h.Header));
			roots.AddRange(main.FooterParts.Where(f => f.Footer != null).Select(f => (OpenXmlCompositeElement)f.Footer));
			return roots;
		}

		internal Section SectionOf(OpenXmlElement element)
		{
			OpenXmlElement top = element;
			while (top.Parent != null && !(top.Parent is W.Body))
			{
				top = top.Parent;
			}
			foreach (Section section in SectionList())
			{
				if (section.Elements().Contains(top))
				{
					return section;
				}
			}
			return LastSection;
		}

		internal Style GetStyle(string styleId)
		{
			StyleDefinitionsPart part = word.MainDocumentPart.StyleDefinitionsPart;
			W.Style style = null;
			if (part != null && part.Styles != null)
			{
				IEnumerable<W.Style> styles = part.Styles.Elements<W.Style>();
				style = styleId != null
					? styles.FirstOrDefault(s => s.StyleId == styleId)
					: styles.FirstOrDefault(s => s.Type != null && s.Type.Value == W.StyleValues.Paragraph && s.Default != null && s.Default.Value);
			}
			return new Style(style);
		}

		internal byte[] ToBytes()
		{
			word.Save();
			return packageStream.ToArray();
		}

		private void CreateEmpty()
		{
			MemoryStream stream = new MemoryStream();
			using (WordprocessingDocument created = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
			{
				MainDocumentPart main = created.AddMainDocumentPart();
				main.Document = new W.Document(new W.Body(
					new W.Paragraph(),
					new W.SectionProperties(
						new W.PageSize { Width = 12240U, Height = 15840U },
						new W.PageMargin { Top = 1440, Bottom = 1440, Left = 1440U, Right = 1440U, Header = 720U, Footer = 720U, Gutter = 0U })));
			}
			Open(stream.ToArray());
		}

		private void Open(byte[] bytes)
		{
			if (word != null)
			{
				word.Dispose();
			}
			packageStream = new MemoryStream();
			packageStream.Write(bytes, 0, bytes.Length);
			packageStream.Position = 0;
			word = WordprocessingDocument.Open(packageStream, true);
			if (word.DocumentType != WordprocessingDocumentType.Document)
			{
				word.ChangeDocumentType(WordprocessingDocumentType.Document);
			}
			if (word.MainDocumentPart.Document.Body == null)
			{
				word.MainDocumentPart.Document.AppendChild(new W.Body(new W.Paragraph()));
			}
		}

		// The empty paragraph of the blank document, left behind the imported content.
		private void RemoveTrailingEmptyParagraph()
		{
			List<W.Paragraph> paragraphs = WordBody.Elements<W.Paragraph>().ToList();
			W.Paragraph last = paragraphs.LastOrDefault();
			if (paragraphs.Count > 1 && last.NextSibling() is W.SectionProperties && !last.Elements().Any(e => !(e is W.ParagraphProperties))
				&& (last.ParagraphProperties == null || last.ParagraphProperties.SectionProperties == null))
			{
				last.Remove();
			}
		}

		private static void WriteText(Stream stream, string text)
		{
			WriteText(stream, text, new UTF8Encoding(false));
		}

		private static void WriteText(Stream stream, string text, Encoding encoding)
		{
			byte[] bytes = encoding.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}
	}
}
