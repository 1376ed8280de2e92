// Stand-in for Aspose.Slides, which is not to be had here (paid licence). No presentation reader or renderer is served:
// a presentation's pages are given as placeholder pages that say so.
namespace Aspose.Slides.Export
{
	public enum SaveFormat
	{
		Pdf,
		Tiff,
		Html
	}
}
