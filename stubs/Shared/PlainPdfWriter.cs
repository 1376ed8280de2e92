// Part of the stand-ins for Aspose.Cells, Aspose.Pdf and Aspose.Words, which are not to be had here (paid licences): their
// PDF output is the text only, written through PDFsharp. Each of the three projects compiles this one file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

// Writes lines of text in one 9pt font, top to bottom, on as many sheets as they need, without layout. The font is the one
// PDFsharp ships (Segoe WP, whatever family is asked for), so that no installed font is needed.
internal sealed class PlainPdfWriter
{
	private const double FontSize = 9;
	private const double Leading = 11;

	private readonly PdfDocument document = new PdfDocument();

	static PlainPdfWriter()
	{
		if (GlobalFontSettings.FontResolver == null)
		{
			GlobalFontSettings.FontResolver = new ShippedFontResolver();
		}
	}

	// Adds the lines on sheets of the given size, margins (points) and rotation (degrees), at least one sheet; a line longer
	// than the space between the margins goes on over the next lines.
	public void Add(double width, double height, double left, double top, double right, double bottom, int rotate, IEnumerable<string> text)
	{
		int perSheet = Math.Max(1, (int)((height - top - bottom) / Leading));
		int perLine = Math.Max(10, (int)((width - left - right) / (FontSize * 0.5)));
		List<string> lines = new List<string>();
		foreach (string line in text)
		{
			for (int i = 0; i == 0 || i < line.Length; i += perLine)
			{
				lines.Add(line.Length > i ? line.Substring(i, Math.Min(perLine, line.Length - i)) : "");
			}
		}
		XFont font = new XFont("Helvetica", FontSize);
		for (int start = 0; start == 0 || start < lines.Count; start += perSheet)
		{
			PdfPage page = document.AddPage();
			page.Width = XUnit.FromPoint(width);
			page.Height = XUnit.FromPoint(height);
			page.Rotate = rotate;
			using (XGraphics graphics = XGraphics.FromPdfPage(page))
			{
				double y = top;
				foreach (string line in lines.Skip(start).Take(perSheet))
				{
					graphics.DrawString(line, font, XBrushes.Black, new XPoint(left, y), XStringFormats.TopLeft);
					y += Leading;
				}
			}
		}
	}

	public void Save(Stream output)
	{
		document.Save(output, false);
	}

	private sealed class ShippedFontResolver : IFontResolver
	{
		public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
		{
			return new FontResolverInfo("SegoeWP");
		}

		public byte[] GetFont(string faceName)
		{
			return PdfSharp.WPFonts.FontDataHelper.SegoeWP;
		}
	}
}
