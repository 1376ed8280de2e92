// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using Aspose.Cells.Drawing;
using NPOI.SS.UserModel;

namespace Aspose.Cells
{
	public class Worksheet
	{
		internal Worksheet(Workbook workbook, ISheet sheet)
		{
			Workbook = workbook;
			Sheet = sheet;
			Cells = new Cells(this);
			Hyperlinks = new HyperlinkCollection(this);
			Validations = new ValidationCollection(this);
			Pictures = new PictureCollection(this);
			PageSetup = new PageSetup(this);
			AutoFilter = new AutoFilter(this);
		}

		internal ISheet Sheet { get; private set; }

		public Workbook Workbook { get; private set; }

		public Cells Cells { get; private set; }

		public HyperlinkCollection Hyperlinks { get; private set; }

		public ValidationCollection Validations { get; private set; }

		public PictureCollection Pictures { get; private set; }

		public PageSetup PageSetup { get; private set; }

		public AutoFilter AutoFilter { get; private set; }

		public string Name
		{
			get { return Sheet.SheetName; }
			set { Workbook.Book.SetSheetName(Workbook.Book.GetSheetIndex(Sheet), value); }
		}

		public bool DisplayRightToLeft
		{
			get { return Sheet.IsRightToLeft; }
			set { Sheet.IsRightToLeft = value; }
		}

		public VisibilityType VisibilityType
		{
			set
			{
				SheetState state = value == VisibilityType.Hidden ? SheetState.Hidden : SheetState.Visible;
				Workbook.Book.SetSheetHidden(Workbook.Book.GetSheetIndex(Sheet), state);
			}
		}

		// Freezes the rows above row and the columns left of column.
		public void FreezePanes(int row, int column, int freezedRows, int freezedColumns)
		{
			Sheet.CreateFreezePane(freezedColumns, freezedRows, column, row);
		}

		public void AutoFitRow(int rowIndex)
		{
			IRow row = Sheet.GetRow(rowIndex);
			if (row != null)
			{
				row.Height = -1;
			}
		}

		internal void BeforeSave()
		{
			Validations.Apply();
		}
	}
}
