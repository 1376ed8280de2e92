// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
namespace Aspose.Cells
{
	// Which parts of a style Row.ApplyStyle copies.
	public class StyleFlag
	{
		public bool CellShading { get; set; }

		internal bool Font { get; set; }

		internal bool Borders { get; set; }

		internal bool Alignments { get; set; }

		internal bool NumberFormat { get; set; }

		internal static StyleFlag Of(string facet)
		{
			StyleFlag flag = new StyleFlag();
			switch (facet)
			{
				case "Font":
					flag.Font = true;
					break;
				case "Alignments":
					flag.Alignments = true;
					break;
				case "CellShading":
					flag.CellShading = true;
					break;
				case "Borders":
					flag.Borders = true;
					break;
				default:
					flag.NumberFormat = true;
					break;
			}
			return flag;
		}
	}
}
