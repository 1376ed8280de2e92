// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
namespace Aspose.Pdf
{
	public class PageInfo
	{
		public PageInfo()
		{
			Width = PageSize.A4.Width;
			Height = PageSize.A4.Height;
			Margin = new MarginInfo(90, 72, 90, 72);
		}

		public double Width { get; set; }

		public double Height { get; set; }

		public MarginInfo Margin { get; set; }
	}
}
