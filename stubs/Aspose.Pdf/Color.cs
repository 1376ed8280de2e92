// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
namespace Aspose.Pdf
{
	// The plain PDF output has no colours: a colour is accepted and holds nothing.
	public sealed class Color
	{
		private Color()
		{
		}

		public static Color Black
		{
			get { return new Color(); }
		}

		public static Color White
		{
			get { return new Color(); }
		}

		public static Color Red
		{
			get { return new Color(); }
		}

		public static Color Gray
		{
			get { return new Color(); }
		}

		public static Color FromArgb(int r, int g, int b)
		{
			return new Color();
		}

		public static Color Parse(string value)
		{
			return new Color();
		}
	}
}
