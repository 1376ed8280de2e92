// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
using System;
using System.Collections.Generic;
using System.IO;

namespace Aspose.Pdf
{
	public class Document : IDisposable
	{
		public Document()
		{
			Pages = new PageCollection();
		}

		// Reads an existing PDF through PDFsharp only as far as its pages: each page becomes an empty Page of the page's size.
		public Document(Stream stream)
			: this()
		{
			using (PdfSharp.Pdf.PdfDocument pdf = PdfSharp.Pdf.IO.PdfReader.Open(stream, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
			{
				foreach (PdfSharp.Pdf.PdfPage source in pdf.Pages)
				{
					Page page = Pages.Add();
					page.PageInfo.Width = source.Width.Point;
					page.PageInfo.Height = source.Height.Point;
				}
			}
		}

		public PageCollection Pages { get; private set; }

		public Direction Direction { set { } }

		// Each page's text (header, paragraphs, footer) on sheets of the page's size, margins (36pt when none is set) and
		// rotation. Right-to-left text is written in logical order.
		public void Save(Stream output)
		{
			PlainPdfWriter writer = new PlainPdfWriter();
			foreach (Page page in Pages)
			{
				MarginInfo margin = page.PageInfo.Margin ?? new MarginInfo(36, 36, 36, 36);
				writer.Add(page.PageInfo.Width, page.PageInfo.Height, margin.Left, margin.Top, margin.Right, margin.Bottom, Degrees(page.Rotate), Lines(page));
			}
			writer.Save(output);
		}

		public void Save(string outputFileName)
		{
			using (FileStream file = File.Create(outputFileName))
			{
				Save(file);
			}
		}

		public void Dispose()
		{
		}

		private static IEnumerable<string> Lines(Page page)
		{
			List<BaseParagraph> paragraphs = new List<BaseParagraph>();
			if (page.Header != null)
			{
				paragraphs.AddRange(page.Header.Paragraphs);
			}
			paragraphs.AddRange(page.Paragraphs);
			if (page.Footer != null)
			{
				paragraphs.AddRange(page.Footer.Paragraphs);
			}
			foreach (BaseParagraph paragraph in paragraphs)
			{
				foreach (string line in (paragraph.GetText() ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
				{
					yield return line;
				}
			}
		}

		private static int Degrees(Rotation rotation)
		{
			switch (rotation)
			{
				case Rotation.on90:
					return 90;
				case Rotation.on180:
					return 180;
				case Rotation.on270:
					return 270;
				default:
					return 0;
			}
		}
	}
}
