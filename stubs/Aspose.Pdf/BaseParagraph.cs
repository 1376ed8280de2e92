// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
namespace Aspose.Pdf
{
	public abstract class BaseParagraph
	{
		protected BaseParagraph()
		{
			Margin = new MarginInfo();
		}

		public MarginInfo Margin { get; set; }

		public HorizontalAlignment HorizontalAlignment { set { } }

		public VerticalAlignment VerticalAlignment { set { } }

		public bool IsInLineParagraph { set { } }

		// The text the plain PDF writer puts on the page for this paragraph.
		internal abstract string GetText();
	}
}
