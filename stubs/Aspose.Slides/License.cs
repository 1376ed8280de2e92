// Stand-in for Aspose.Slides, which is not to be had here (paid licence). No presentation reader or renderer is served:
// a presentation's pages are given as placeholder pages that say so.
using System.IO;

namespace Aspose.Slides
{
	// Accepts the call; it unlocks nothing (the stand-in has no evaluation limits, and SelraNia's own licence is not touched).
	public class License
	{
		public void SetLicense(Stream stream)
		{
		}
	}
}
