// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.Text;

namespace Aspose.Words.Saving
{
	public class HtmlSaveOptions : SaveOptions
	{
		public HtmlSaveOptions()
			: base(SaveFormat.Html)
		{
		}

		public HtmlSaveOptions(SaveFormat saveFormat)
			: base(saveFormat)
		{
		}

		public bool ExportImagesAsBase64 { get; set; }

		public IImageSavingCallback ImageSavingCallback { get; set; }

		public Encoding Encoding { get; set; }

		// Writes lang and dir of right-to-left paragraphs.
		public bool ExportLanguageInformation { get; set; }
	}
}
