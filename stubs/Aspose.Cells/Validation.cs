// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
namespace Aspose.Cells
{
	// Written into the sheet when the workbook is saved.
	public class Validation
	{
		internal Validation(CellArea area)
		{
			Area = area;
			InCellDropDown = true;
		}

		internal CellArea Area { get; private set; }

		public ValidationType Type { get; set; }

		public bool InCellDropDown { get; set; }

		public string Formula1 { get; set; }

		public OperatorType Operator { get; set; }
	}
}
