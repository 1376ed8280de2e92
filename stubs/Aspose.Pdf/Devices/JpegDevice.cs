// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
using System.IO;

namespace Aspose.Pdf.Devices
{
	public sealed class JpegDevice
	{
		public JpegDevice(Resolution resolution, int quality)
		{
			Resolution = resolution;
		}

		public Resolution Resolution { get; private set; }

		// A placeholder page of the page's size at the device's resolution: pages are not rendered.
		public void Process(Page page, Stream output)
		{
			bool turned = page.Rotate == Rotation.on90 || page.Rotate == Rotation.on270;
			int width = (int)(page.PageInfo.Width * Resolution.X / 72);
			int height = (int)(page.PageInfo.Height * Resolution.Y / 72);
			PlaceholderImage.Write(output, turned ? height : width, turned ? width : height, System.Drawing.Imaging.ImageFormat.Jpeg);
		}
	}
}
