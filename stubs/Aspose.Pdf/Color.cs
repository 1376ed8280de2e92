// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
using System.Globalization;

namespace Aspose.Pdf
{
	public sealed class Color
	{
		private Color(int r, int g, int b)
		{
			R = r;
			G = g;
			B = b;
		}

		public int R { get; private set; }

		public int G { get; private set; }

		public int B { get; private set; }

		public static Color Black
		{
			get { return new Color(0, 0, 0); }
		}

		public static Color White
		{
			get { return new Color(255, 255, 255); }
		}

		public static Color Red
		{
			get { return new Color(255, 0, 0); }
		}

		public static Color Gray
		{
			get { return new Color(128, 128, 128); }
		}

		public static Color FromArgb(int r, int g, int b)
		{
			return new Color(r, g, b);
		}

		// "#RRGGBB", "RRGGBB" or a known colour name.
		public static Color Parse(string value)
		{
			string text = (value ?? "").Trim().TrimStart('#');
			int rgb;
			if (text.Length == 6 && int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
			{
				return new Color((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
			}
			System.Drawing.Color named = System.Drawing.Color.FromName(value ?? "");
			return new Color(named.R, named.G, named.B);
		}
	}
}
