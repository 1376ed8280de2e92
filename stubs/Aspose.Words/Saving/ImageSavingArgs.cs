// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.IO;

namespace Aspose.Words.Saving
{
	// Given to the callback for each image of a document saved as HTML: the callback may give a stream to write the image to.
	public class ImageSavingArgs
	{
		internal ImageSavingArgs(string imageFileName)
		{
			ImageFileName = imageFileName;
		}

		public string ImageFileName { get; set; }

		public Stream ImageStream { get; set; }

		public bool KeepImageStreamOpen { get; set; }
	}
}
