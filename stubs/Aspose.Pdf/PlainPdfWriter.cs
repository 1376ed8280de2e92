// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Aspose.Pdf
{
	// Writes each page's text as lines of Helvetica 9pt, top to bottom, continuing on new sheets when a page's text is longer
	// than a sheet. Characters outside Latin-1 are written as '?'; right-to-left text is written in logical order.
	internal static class PlainPdfWriter
	{
		private const double FontSize = 9;
		private const double Leading = 11;

		public static void Write(Document document, Stream output)
		{
			List<string> objects = new List<string>();
			objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
			objects.Add(null);
			objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
			List<int> pageIds = new List<int>();
			foreach (Page page in document.Pages)
			{
				double width = page.PageInfo.Width;
				double height = page.PageInfo.Height;
				MarginInfo margin = page.PageInfo.Margin ?? new MarginInfo(36, 36, 36, 36);
				int perSheet = Math.Max(1, (int)((height - margin.Top - margin.Bottom) / Leading));
				int perLine = Math.Max(10, (int)((width - margin.Left - margin.Right) / (FontSize * 0.5)));
				List<string> lines = Lines(page, perLine);
				for (int start = 0; start == 0 || start < lines.Count; start += perSheet)
				{
					StringBuilder content = new StringBuilder();
					content.Append("BT /F1 ").Append(Num(FontSize)).Append(" Tf ").Append(Num(Leading)).Append(" TL ");
					content.Append(Num(margin.Left)).Append(' ').Append(Num(height - margin.Top)).Append(" Td\n");
					foreach (string line in lines.Skip(start).Take(perSheet))
					{
						content.Append('(').Append(Escape(line)).Append(") Tj T*\n");
					}
					content.Append("ET");
					objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
					int contentId = objects.Count;
					objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Num(width) + " " + Num(height) + "] /Rotate " + Degrees(page.Rotate) +
						" /Resources << /Font << /F1 3 0 R >> >> /Contents " + contentId + " 0 R >>");
					pageIds.Add(objects.Count);
				}
			}
			objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", pageIds.Select(id => id + " 0 R")) + "] /Count " + pageIds.Count + " >>";

			Encoding latin1 = Encoding.GetEncoding(28591);
			MemoryStream buffer = new MemoryStream();
			List<long> offsets = new List<long>();
			Action<string> put = s =>
			{
				byte[] bytes = latin1.GetBytes(s);
				buffer.Write(bytes, 0, bytes.Length);
			};
			put("%PDF-1.4\n");
			for (int i = 0; i < objects.Count; i++)
			{
				offsets.Add(buffer.Length);
				put((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
			}
			long xref = buffer.Length;
			StringBuilder table = new StringBuilder();
			table.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
			foreach (long offset in offsets)
			{
				table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
			}
			table.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
			put(table.ToString());
			buffer.Position = 0;
			buffer.CopyTo(output);
		}

		private static List<string> Lines(Page page, int perLine)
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
			List<string> lines = new List<string>();
			foreach (BaseParagraph paragraph in paragraphs)
			{
				foreach (string line in (paragraph.GetText() ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
				{
					for (int i = 0; i == 0 || i < line.Length; i += perLine)
					{
						lines.Add(line.Length > i ? line.Substring(i, Math.Min(perLine, line.Length - i)) : "");
					}
				}
			}
			return lines;
		}

		private static string Escape(string text)
		{
			StringBuilder result = new StringBuilder();
			foreach (char c in text)
			{
				if (c == '(' || c == ')' || c == '\\')
				{
					result.Append('\\').Append(c);
				}
				else if (c < 32 || c > 255)
				{
					result.Append('?');
				}
				else
				{
					result.Append(c);
				}
			}
			return result.ToString();
		}

		private static string Num(double value)
		{
			return value.ToString("0.##", CultureInfo.InvariantCulture);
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
