// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Aspose.Pdf
{
	public class Document : IDisposable
	{
		public Document()
		{
			Pages = new PageCollection();
		}

		// Reads an existing PDF only as far as its pages: each page object becomes an empty Page.
		public Document(Stream stream)
			: this()
		{
			MemoryStream copy = new MemoryStream();
			stream.CopyTo(copy);
			string text = Encoding.GetEncoding(28591).GetString(copy.ToArray());
			if (!text.StartsWith("%PDF", StringComparison.Ordinal))
			{
				throw new InvalidDataException("The stream is not a PDF document.");
			}
			int count = Regex.Matches(text, @"/Type\s*/Page(?![A-Za-z])").Count;
			for (int i = 0; i < count; i++)
			{
				Pages.Add();
			}
		}

		public PageCollection Pages { get; private set; }

		public Direction Direction { get; set; }

		public void Save(Stream output)
		{
			PlainPdfWriter.Write(this, output);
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
	}
}
