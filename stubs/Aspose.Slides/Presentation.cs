// Stand-in for Aspose.Slides, which is not to be had here (paid licence). No presentation reader or renderer is served:
// a presentation's pages are given as placeholder pages that say so.
using System;
using System.IO;
using Aspose.Slides.Export;

namespace Aspose.Slides
{
	public class Presentation : IDisposable
	{
		public Presentation()
		{
		}

		// The presentation is not read: only its pages' placeholder can be had.
		public Presentation(Stream stream)
		{
			if (stream == null)
			{
				throw new ArgumentNullException("stream");
			}
		}

		// Tiff: one placeholder page (slides are not rendered); other formats cannot be written.
		public void Save(Stream stream, SaveFormat format)
		{
			if (format != SaveFormat.Tiff)
			{
				throw new NotSupportedException("Presentations cannot be saved as " + format + " by this stand-in.");
			}
			PlaceholderImage.Write(stream, 960, 720, System.Drawing.Imaging.ImageFormat.Tiff);
		}

		public void Dispose()
		{
		}
	}
}
