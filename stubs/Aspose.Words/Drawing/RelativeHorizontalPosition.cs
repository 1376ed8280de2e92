// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
namespace Aspose.Words.Drawing
{
	public enum RelativeHorizontalPosition
	{
		Page
	}
}
