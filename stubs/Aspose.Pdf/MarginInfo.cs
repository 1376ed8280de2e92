// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
namespace Aspose.Pdf
{
	public class MarginInfo
	{
		public MarginInfo()
		{
		}

		public MarginInfo(double left, double bottom, double right, double top)
		{
			Left = left;
			Bottom = bottom;
			Right = right;
			Top = top;
		}

		public double Left { get; set; }

		public double Bottom { get; set; }

		public double Right { get; set; }

		public double Top { get; set; }
	}
}
