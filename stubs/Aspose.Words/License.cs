// Stand-in for Aspose.Words, which is not to be had here (paid licence). Documents are Office Open XML packages handled through
// DocumentFormat.OpenXml: each node wraps an element of the document, so that a document read and saved keeps what it had;
// HTML is read through HtmlAgilityPack. Saving as PDF writes the text only; a page asked for as an image is a placeholder.
using System.IO;

namespace Aspose.Words
{
	// Accepts the call; it unlocks nothing (the stand-in has no evaluation limits, and SelraNia's own licence is not touched).
	public class License
	{
		/// <summary>
		/// Nothing is read or checked here; Aspose's SetLicense throws on a licence it cannot
		/// accept.
		/// </summary>
		public void SetLicense(Stream stream)
		{
		}

		// The code hands over the licence file's bytes.
		public void SetLicense(byte[] license)
		{
		}
	}
}
