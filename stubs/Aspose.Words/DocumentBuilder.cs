// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspose.Words.Drawing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace Aspose.Words
{
	// Writes into a document at a cursor: a paragraph, and the node before which content goes (none: the paragraph's end).
	public class DocumentBuilder
	{
		private readonly Document document;
		private readonly W.RunProperties fontProperties = new W.RunProperties();
		private Paragraph paragraph;
		private Node node;

		// The cursor starts at the beginning of the document.
		public DocumentBuilder(Document doc)
		{
			document = doc;
			W.Paragraph firstElement = doc.WordBody.Descendants<W.Paragraph>().FirstOrDefault();
			Paragraph first = firstElement == null ? null : (Paragraph)doc.Wrap(firstElement);
			if (first == null)
			{
				first = new Paragraph(doc);
				doc.FirstSection.Body.AppendChild(first);
			}
			paragraph = first;
			node = first.FirstChild;
		}

		public Document Document
		{
			get { return document; }
		}

		public Section CurrentSection
		{
			get { return document.SectionOf(paragraph.Element); }
		}

		// The format of the text written next.
		public Font Font
		{
			get { return new Font(create => fontProperties); }
		}

		public ParagraphFormat ParagraphFormat
		{
			get { return paragraph.ParagraphFormat; }
		}

		// To a paragraph: its end. To a node in a paragraph: just before it.
		public bool MoveTo(Node target)
		{
			if (target is Paragraph)
			{
				paragraph = (Paragraph)target;
				node = null;
				return true;
			}
			CompositeNode composite = target as CompositeNode;
			if (composite != null && !(target is InlineGroup))
			{
				Paragraph inside = composite.GetChildNodes(NodeType.Paragraph, true).Cast<Node>().OfType<Paragraph>().FirstOrDefault();
				if (inside != null)
				{
					paragraph = inside;
					node = inside.FirstChild;
					return true;
				}
				return false;
			}
			W.Paragraph owner = target.Element.Ancestors<W.Paragraph>().FirstOrDefault();
			if (owner == null)
			{
				return false;
			}
			paragraph = (Paragraph)document.Wrap(owner);
			node = target;
			return true;
		}

		// "\r" starts a new paragraph.
		public void Write(string text)
		{
			string[] parts = (text ?? "").Split('\r');
			for (int i = 0; i < parts.Length; i++)
			{
				if (i > 0)
				{
					InsertParagraph();
				}
				if (parts[i].Length > 0)
				{
					W.Run run = NewRun();
					Run.SetText(run, parts[i]);
					Insert(run);
				}
			}
		}

		internal Paragraph InsertParagraph()
		{
			W.Paragraph current = paragraph.ParagraphElement;
			W.Paragraph tail = new W.Paragraph();
			if (current.ParagraphProperties != null)
			{
				tail.AppendChild(current.ParagraphProperties.CloneNode(true));
				if (current.ParagraphProperties.SectionProperties != null)
				{
					// The section goes on to the new paragraph: it keeps the section's properties.
					current.ParagraphProperties.SectionProperties.Remove();
				}
			}
			if (node != null)
			{
				OpenXmlElement start = node.Element;
				while (start.Parent != current)
				{
					start = start.Parent;
				}
				List<OpenXmlElement> moved = new List<OpenXmlElement>();
				for (OpenXmlElement e = start; e != null; e = e.NextSibling())
				{
					moved.Add(e);
				}
				foreach (OpenXmlElement e in moved)
				{
					e.Remove();
					tail.AppendChild(e);
				}
			}
			current.InsertAfterSelf(tail);
			paragraph = (Paragraph)document.Wrap(tail);
			node = paragraph.FirstChild;
			return paragraph;
		}

		public void InsertBreak(BreakType breakType)
		{
			switch (breakType)
			{
				case BreakType.SectionBreakNewPage:
					W.SectionProperties properties = CurrentSection.Properties;
					W.Paragraph before = paragraph.ParagraphElement;
					InsertParagraph();
					// The part before the cursor becomes a section of its own, with the same page settings.
					W.SectionProperties copy = (W.SectionProperties)properties.CloneNode(true);
					copy.RemoveAllChildren<W.SectionType>();
					W.ParagraphProperties beforeProperties = before.ParagraphProperties ?? before.PrependChild(new W.ParagraphProperties());
					beforeProperties.AppendChild(copy);
					W.SectionType type = properties.GetFirstChild<W.SectionType>();
					if (type != null)
					{
						type.Remove();
					}
					break;
			}
		}

		public void InsertHtml(string html)
		{
			InsertHtml(html, false);
		}

		// The first paragraph of the HTML joins the current one at the cursor; the others follow as paragraphs (and tables)
		// of their own, and the cursor goes on after them.
		public void InsertHtml(string html, bool useBuilderFormatting)
		{
			List<OpenXmlElement> blocks = HtmlImporter.Convert(html ?? "", useBuilderFormatting ? fontProperties : null, document.Package.MainDocumentPart);
			if (blocks.Count == 0)
			{
				return;
			}
			W.Paragraph first = blocks[0] as W.Paragraph;
			if (first != null)
			{
				if (paragraph.ParagraphElement.ParagraphProperties == null && first.ParagraphProperties != null && !paragraph.ParagraphElement.Elements<W.Run>().Any())
				{
					paragraph.ParagraphElement.PrependChild(first.ParagraphProperties.CloneNode(true));
				}
				foreach (OpenXmlElement inline in first.ChildElements.Where(c => !(c is W.ParagraphProperties)).ToList())
				{
					inline.Remove();
					Insert(inline);
				}
				blocks.RemoveAt(0);
			}
			if (blocks.Count == 0)
			{
				return;
			}
			InsertParagraph();
			foreach (OpenXmlElement block in blocks)
			{
				paragraph.Element.InsertBeforeSelf(block);
			}
		}

		public Node InsertHyperlink(string displayText, string urlOrBookmark, bool isBookmark)
		{
			W.Hyperlink link = new W.Hyperlink();
			if (isBookmark)
			{
				link.Anchor = urlOrBookmark;
			}
			else
			{
				HyperlinkRelationship relationship = document.Package.MainDocumentPart.AddHyperlinkRelationship(new Uri(urlOrBookmark, UriKind.RelativeOrAbsolute), true);
				link.Id = relationship.Id;
			}
			W.Run run = NewRun();
			Run.SetText(run, displayText);
			link.AppendChild(run);
			Insert(link);
			return document.Wrap(link);
		}

		// The image as PNG, inline, in the size given (points); the positions only matter to floating pictures.
		public Node InsertImage(System.Drawing.Image image, RelativeHorizontalPosition horzPos, double left, RelativeVerticalPosition vertPos, double top, double width, double height, WrapType wrapType)
		{
			MainDocumentPart main = document.Package.MainDocumentPart;
			ImagePart part = main.AddImagePart(ImagePartType.Png);
			using (MemoryStream stream = new MemoryStream())
			{
				image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
				stream.Position = 0;
				part.FeedData(stream);
			}
			long cx = (long)(width * 12700);
			long cy = (long)(height * 12700);
			uint id = (uint)(document.Package.MainDocumentPart.Document.Descendants<DW.DocProperties>().Count() + 1);
			W.Drawing drawing = new W.Drawing(
				new DW.Inline(
					new DW.Extent { Cx = cx, Cy = cy },
					new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
					new DW.DocProperties { Id = id, Name = "Picture " + id },
					new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
					new A.Graphic(new A.GraphicData(
						new PIC.Picture(
							new PIC.NonVisualPictureProperties(
								new PIC.NonVisualDrawingProperties { Id = 0U, Name = "image" + id + ".png" },
								new PIC.NonVisualPictureDrawingProperties()),
							new PIC.BlipFill(
								new A.Blip { Embed = main.GetIdOfPart(part) },
								new A.Stretch(new A.FillRectangle())),
							new PIC.ShapeProperties(
								new A.Transform2D(new A.Offset { X = 0L, Y = 0L }, new A.Extents { Cx = cx, Cy = cy }),
								new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
					{ Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
				{ DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U });
			W.Run run = NewRun(drawing);
			Insert(run);
			return document.Wrap(run);
		}

		private W.Run NewRun(params OpenXmlElement[] content)
		{
			W.Run run = new W.Run();
			if (fontProperties.HasChildren)
			{
				run.AppendChild(fontProperties.CloneNode(true));
			}
			foreach (OpenXmlElement element in content)
			{
				run.AppendChild(element);
			}
			return run;
		}

		private void Insert(OpenXmlElement inline)
		{
			if (node != null && node.Element.Parent != null)
			{
				node.Element.InsertBeforeSelf(inline);
			}
			else
			{
				paragraph.Element.AppendChild(inline);
			}
		}
	}
}
