// Stand-in for Aspose.Pdf, which is not to be had here (paid licence). It keeps the document model the code builds; Save
// writes a plain PDF that lists the text of each page (header, paragraphs, table rows, footer) in one font, without layout.
// Pages are not rendered: JpegDevice gives a placeholder page that says so.
namespace Aspose.Pdf
{
	public class BorderInfo
	{
		public BorderInfo(BorderSide borderSide, float borderWidth, Color borderColor)
		{
			bool all = borderSide == BorderSide.All || borderSide == BorderSide.Box;
			Left = all || borderSide == BorderSide.Left ? new GraphInfo { LineWidth = borderWidth, Color = borderColor } : null;
			Right = all || borderSide == BorderSide.Right ? new GraphInfo { LineWidth = borderWidth, Color = borderColor } : null;
		}

		public GraphInfo Left { get; set; }

		public GraphInfo Right { get; set; }
	}
}
