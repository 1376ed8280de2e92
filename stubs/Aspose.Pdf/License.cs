// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
using System.IO;

namespace Aspose.Pdf
{
	// Accepts the call; it unlocks nothing (the stand-in has no evaluation limits, and SelraNia's own licence is not touched).
	public class License
	{
		public void SetLicense(Stream stream)
		{
		}
	}
}
