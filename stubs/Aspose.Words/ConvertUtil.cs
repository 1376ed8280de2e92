// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
namespace Aspose.Words
{
	public static class ConvertUtil
	{
		// At 96 pixels an inch.
		public static double PixelToPoint(double pixels)
		{
			return pixels * 72.0 / 96.0;
		}

		public static double PointToPixel(double points)
		{
			return points * 96.0 / 72.0;
		}
	}
}
